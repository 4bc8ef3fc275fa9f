/*
 * Builds a read-only query over the dashboard session view, optionally narrows it by the caller's
 * column filters, orders it, counts it, and pages it. It then projects the rows into dashboard
 * DTOs. GetSessions stores the count and the projected rows back on the incoming pagination item
 * and returns that item inside a result wrapper. Any exception is logged and turned into a failed
 * result instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    public partial class EventsRepository :
        Data.Repository.DataAccess.EntityFramework.EntityFrameworkRepositoryBase<Model.Models.t_Events,
            Model.Models.SessionLimit20Arge>,
        Data.Repository.Interfaces.IEventsRepository
    {
        public async Task<Model.Items.ResultItem> GetSessions(int timezone, bool pagination, Web.Common.Items.PaginationItem<Model.DTOs.Web.Dashboard.DasboardSessionDto> pItem)
        {
            try
            {
                // AsNoTracking keeps the entities out of the change tracker; nothing is written
                // back through this query.
                var query = this.sessionLimit20.vw_Dashboard.AsNoTracking().AsQueryable();

                // Filters apply only when pagination is true; a non-paged call returns every row
                // of the view, still sorted.
                if (pagination)
                {
                    if (pItem.Filters != null)
                        foreach (KeyValuePair<string, object> item in pItem.Filters)
                        {
                            // Keys are normalized with ToFirstCharUpper so that a key like
                            // "username" still matches the "Username" case below.
                            var f = item.Key.ToFirstCharUpper();
                            // Each filter value is itself JSON; its "value" property supplies the
                            // filter text.
                            dynamic fValJObj = JObject.Parse(Convert.ToString(item.Value));
                            var fValRaw = (string)fValJObj.value;
                            // fVal is the lowered text used for the case-insensitive Contains
                            // matches, while fValRaw keeps the original text for date parsing.
                            var fVal = fValRaw.ToLowerEng();
                            var fMatchMode = ((string)fValJObj.matchMode).ToFirstCharUpper();

                            // Empty filter values are skipped, so an empty filter box adds no
                            // condition.
                            if (!fValRaw.IsNullOrEmpty())
                            {
                                switch (f)
                                {
                                    case "Username":
                                        query = query.Where(x => x.Username.ToLower().Contains(fVal!));
                                        break;

                                    case "ComputerName":
                                        query = query.AsQueryable().Where(x => x.Computername.ToLower().Contains(fVal!));
                                        break;

                                    case "LogonComputerIp":
                                        query = query.AsQueryable().Where(x => x.IpAddress.ToLower().Contains(fVal!));
                                        break;

                                    // ToDateDef is given the current UTC time as its default. The
                                    // bound is midnight after the given day, so a value of day D
                                    // at 14:30 keeps every row that started up to the end of D.
                                    case "SessionStart":
                                        DateTime dt2 = fValRaw.ToDateDef(DateTime.UtcNow);
                                        _ = dt2.Date;
                                        var toDate11 = dt2.Date.AddDays(1);
                                        query = query.Where(x => x.SessionStart <= toDate11);
                                        break;

                                    case "LastHeartBeat":
                                        DateTime dt3 = fValRaw.ToDateDef(DateTime.UtcNow);
                                        _ = dt3.Date;
                                        var toDate12 = dt3.Date.AddDays(1);
                                        query = query.Where(x => x.LastHeartBeat <= toDate12);
                                        break;

                                    case "LastEventName":
                                        query = query.AsQueryable().Where(x => x.ScopeName.ToLower().Contains(fVal!));
                                        break;
                                }
                            }
                        }

                    // Custom filters are applied after, and in addition to, the column filters, so
                    // both sets narrow the same query.
                    if (pItem.CustomFilter != null)
                        for (int i = 0; i < pItem.CustomFilter.Length; i++)
                        {
                            var m = pItem.CustomFilter[i];
                            var mf = m.Field.ToFirstCharUpper();
                            var mVal = m.Value;

                            // A null value or one whose string form is empty adds no condition.
                            if (mVal != null && !mVal.ToString().IsNullOrEmpty())
                            {
                                switch (mf)
                                {
                                    case "Username":
                                        query = query.Where(x => x.Username.ToLower().Contains(Convert.ToString(mVal).ToLowerEng()!));
                                        break;

                                    case "ComputerName":
                                        query = query.AsQueryable().Where(x => x.Computername.ToLower().Contains(Convert.ToString(mVal).ToLowerEng()!));
                                        break;
                                   
                                    case "LogonComputerIp":
                                        // Unlike the other text cases, the IP text is matched as
                                        // given, without lowering either side.
                                        query = query.AsQueryable().Where(x => x.IpAddress.Contains(Convert.ToString(mVal)!));
                                        break;

                                    case "SessionStart":
                                        // Here the value is JSON for a string array and only its
                                        // first element is read as the date. An empty array
                                        // throws, which ends in the catch block.
                                        var dt6 = Singleton<Web.Common.Helpers.JsonHelper>.Instance.DeserializeObject<string[]>(mVal)[0].ToDateDef(DateTime.UtcNow);
                                        _ = dt6.Date;
                                        var toDate13 = dt6.Date.AddDays(1);
                                        query = query.Where(x => x.SessionStart <= toDate13);
                                        break;

                                    case "LastHeartBeat":
                                        var dt7 = Singleton<Web.Common.Helpers.JsonHelper>.Instance.DeserializeObject<string[]>(mVal)[0].ToDateDef(DateTime.UtcNow);
                                        _ = dt7.Date;
                                        var toDate14 = dt7.Date.AddDays(1);
                                        query = query.Where(x => x.LastHeartBeat <= toDate14);
                                        break;

                                    case "LastEventName":
                                        query = query.AsQueryable().Where(x => x.ScopeName.ToLower().Contains(Convert.ToString(mVal).ToLowerEng()!));
                                        break;
                                }
                            }
                        }
                }

                // Newest sessions first is the order used when no sort metadata is sent.
                query = query.OrderByDescending(p => p.SessionStart);

                //Sorting Operations
                if (pItem.MultiSortMeta?.Count > 0)
                {
                    for (int i = 0; i < pItem.MultiSortMeta.Count; i++)
                    {
                        var sortMeta = pItem.MultiSortMeta[i];
                        var field = sortMeta.Field?.ToFirstCharUpper();
                        // Order equal to 1 sorts ascending; any other value sorts descending.
                        var direction = sortMeta.Order == 1 ? "OrderBy" : "OrderByDescending";

                        //Default sort field and direction
                        switch (field)
                        {
                            case "Username": query = direction == "OrderBy" ? query.OrderBy(p => p.Username) : query.OrderByDescending(p => p.Username);break;
                            case "ComputerName": query = direction == "OrderBy" ? query.OrderBy(p => p.Computername) : query.OrderByDescending(p => p.Computername);break;
                            case "LogonComputerIp": query = direction == "OrderBy" ? query.OrderBy(p => p.IpAddress) : query.OrderByDescending(p => p.IpAddress);break;
                            case "SessionStart": query = direction == "OrderBy" ? query.OrderBy(p => p.SessionStart) : query.OrderByDescending(p => p.SessionStart); break;
                            case "LastHeartBeat": query = direction == "OrderBy" ? query.OrderBy(p => p.LastHeartBeat) : query.OrderByDescending(p => p.LastHeartBeat); break;
                            case "LastEventName": query = direction == "OrderBy" ? query.OrderBy(p => p.ScopeName) : query.OrderByDescending(p => p.ScopeName);break;
                            // An unknown or null field falls back to sorting by SessionStart in
                            // the requested direction.
                            default: query = direction == "OrderBy" ? query.OrderBy(p => p.SessionStart) : query.OrderByDescending(p => p.SessionStart);break;
                        }
                    }
                }

                // The count runs after filtering but before Skip/Take, so TotalRowCount is the
                // full filtered total that the client uses to size its pager.
                pItem.TotalRowCount = query.Count();
                // CurPage is 1-based: page 3 with PageSize 20 skips 40 rows and takes 20.
                var dataQuery = (pagination) ? query.Skip((pItem.CurPage - 1) * (pItem.PageSize)).Take(pItem.PageSize) : query;
                var data = dataQuery.Select(p => new Model.DTOs.Web.Dashboard.DasboardSessionDto()
                {
                    UserId = p.UserId,
                    Username = p.Username,
                    ComputerName = p.Computername,
                    SessionStart = (DateTime?)p.SessionStart,
                    LastHeartBeat = (DateTime?)(p.LastHeartBeat.AddHours(timezone)),
                    LastEventName = p.ScopeName,
                    LogonComputerIp = p.IpAddress                   
                });

                // Rows receives the query itself, so the projection runs only when Rows is
                // enumerated after this method returns.
                pItem.Rows = data;
                // All database work here is synchronous; Task.FromResult only wraps the finished
                // result to fit the async signature.
                return await Task.FromResult(new Model.Items.ResultItem(true, pItem, string.Empty, System.Net.HttpStatusCode.OK));
            }
            catch (Exception ex)
            {
                // The full exception text is logged under the declaring class name before the
                // failure result is built.
                Singleton<Web.Common.Helpers.LogHelper>.Instance.Write(ex.ToString(), (int)Web.Common.Enums.LogEvent.Exception_Occurred, true, null, System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType!.Name, true);
                // A failure still carries HttpStatusCode.OK, so callers must read the success flag
                // and message rather than the status code.
                return await Task.FromResult(new Model.Items.ResultItem(false, null!, Web.Common.Constants.MessageConstants.Failed, System.Net.HttpStatusCode.OK));
            }
        }
    }
}
