/*
 * Serves the session pages of a web dashboard from an Entity Framework Core context. One method
 * returns a filtered, sorted page of a user's open sessions. The other gathers open-session totals
 * and seven-day daily series for the dashboard charts. Both read through sessionLimit20 with
 * AsNoTracking and write nothing back. Both wrap their work in a try block and, on any exception,
 * log it through LogHelper and return a failed ResultItem with a generic message. Success and
 * failure both carry HttpStatusCode.OK, so callers must read the ResultItem's success flag rather
 * than the status.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Enums;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;
using SessionLimit.Web.Common.Constants;
using System.Reflection;

namespace SessionLimit.Data.Repository.Repository.EntityFramework
{
    /// <summary>
    /// Sessions 服务（DateTime.UtcNow）
    /// </summary>
    public class SessionsRepository : EntityFrameworkRepositoryBase<t_Sessions, SessionLimit20Arge>, ISessionsRepository
    {
        /// <summary>
        /// The same context instance handed to the base class. The methods here query its sets
        /// directly, so every query in one call runs on this single context.
        /// </summary>
        private readonly SessionLimit20Arge sessionLimit20;
        public SessionsRepository(SessionLimit20Arge dbContext) : base(dbContext)
        {
            sessionLimit20 = dbContext;
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        public async Task<ResultItem> GetPaginationData(PaginationItem<SessionsSearchDto> pItem, bool pagination, long pUserId, int? timezone)
        {
            // Builds one IQueryable in stages: the base restriction, then the Filters and
            // CustomFilter conditions, then ordering, then paging and projection. Any exception
            // raised while composing or counting lands in the catch below.
            try
            {
                // Only open sessions of the given user qualify: SessionEnd null marks a session
                // still running. Rows whose own record, domain or computer has IsDeleted set to
                // anything but 0 are left out. The filters, sort keys and projection below all
                // reach Domain and Computer through navigation properties.
                var sqlData = sessionLimit20.t_Sessions
                    .Include(x => x.Domain)
                    .Include(y => y.Computer)
                    .AsNoTracking()
                    .Where(p => p.UserId == pUserId && p.SessionEnd == null && p.IsDeleted == 0 && p.Domain.IsDeleted == 0 && p.Computer.IsDeleted == 0);

                #region filters

                // Each Filters entry holds a JSON object as its value, whose "value" property is
                // the search text. Entries whose key matches none of the cases below are passed
                // over. Several entries combine with AND, because each adds another Where.
                if (pItem.Filters != null)
                {
                    foreach (KeyValuePair<string, object> item in pItem.Filters)
                    {
                        var itemKey = item.Key.ToFirstCharUpper();
                        // Convert.ToString turns the entry's value into text so JObject.Parse can
                        // read it. If that text is not a JSON object, the parse throws and the
                        // method returns the failure result.
                        dynamic filterValue = JObject.Parse(Convert.ToString(item.Value));
                        string rawValue = filterValue.value;
                        // This lowered value is used for the text filters, and the Contains checks
                        // compare the lowered columns against it.
                        var oVal = rawValue.ToLowerEng();
                        var matchMode = ((string)filterValue.matchMode).ToFirstCharUpper();

                        // An empty search text adds no condition for this entry.
                        if (!rawValue.IsNullOrEmpty())
                        {
                            // Keys are compared after ToFirstCharUpper, and the string switch is
                            // otherwise case-sensitive.
                            switch (itemKey)
                            {
                                case "AgentVersion":
                                    // This is a substring match, not a prefix match: a search of
                                    // "4.2" finds both "4.2.1" and "14.2".
                                    sqlData = sqlData.Where(x => x.Computer.AgentVersion.ToLower().Contains(oVal));
                                    break;

                                case "ComputerName":
                                    sqlData = sqlData.Where(x => x.Computer.Name.ToLower().Contains(oVal));
                                    break;

                                case "DomainName":
                                    sqlData = sqlData.Where(x => x.Domain.FQDN.ToLower().Contains(oVal));
                                    break;

                                case "IsRemote":
                                    // Convert.ToBoolean on a string accepts only "true" or "false"
                                    // in any letter case. Any other text, such as "yes" or "1",
                                    // throws FormatException, which ends in the catch and a failed
                                    // result.
                                    var oValBool = Convert.ToBoolean(oVal);

                                    sqlData = sqlData.Where(x => x.IsRemote == oValBool);
                                    break;
                            }
                        }
                    }
                }

                #endregion filters

                #region customFilters

                // CustomFilter items carry a field name and a plain value instead of a JSON
                // string. They map onto the same four conditions as Filters and stack onto the
                // same query, so a field named in both lists is filtered twice with AND.
                if (pItem.CustomFilter != null)
                {
                    for (int i = 0; i < pItem.CustomFilter.Length; ++i)
                    {
                        CustomFilterItem filter = pItem.CustomFilter[i];
                        var key = filter.Field.ToFirstCharUpper();
                        var oVal = filter.Value;

                        // The null check comes first because ToString on a null value would throw.
                        // A value whose text is empty adds no condition.
                        if (oVal is not null && !oVal.ToString().IsNullOrEmpty())
                        {
                            switch (key)
                            {
                                case "AgentVersion":
                                    // The lowered text is computed once outside the lambda, so EF
                                    // Core sends it as a query parameter instead of translating
                                    // the conversion.
                                    var value = Convert.ToString(oVal).ToLowerEng();

                                    sqlData = sqlData.Where(x => x.Computer.AgentVersion.ToLower().Contains(value));
                                    break;

                                case "ComputerName":
                                    value = Convert.ToString(oVal).ToLowerEng();

                                    sqlData = sqlData.Where(x => x.Computer.Name.ToLower().Contains(value));
                                    break;

                                case "DomainName":
                                    value = Convert.ToString(oVal).ToLowerEng();

                                    sqlData = sqlData.Where(x => x.Domain.FQDN.ToLower().Contains(value));
                                    break;

                                case "IsRemote":
                                    // Convert.ToBoolean on an object passes a boolean through and
                                    // parses a string as in the Filters branch. A number gives
                                    // true when it is non-zero. A value that is not IConvertible
                                    // throws InvalidCastException, which reaches the catch.
                                    var oValBool = Convert.ToBoolean(oVal);

                                    sqlData = sqlData.Where(x => x.IsRemote == oValBool);
                                    break;
                            }
                        }
                    }
                }

                #endregion customFilters

                #region sort

                // A default ordering is applied before any requested sort, so Skip and Take below
                // work on an ordered query even when MultiSortMeta is empty.
                sqlData = sqlData.OrderBy(p => p.Computer);

                #endregion sort

                #region sortMulti-field

                // A null or empty MultiSortMeta keeps only the default ordering.
                if (pItem.MultiSortMeta?.Count > 0)
                {
                    for (int i = 0; i < pItem.MultiSortMeta.Count; ++i)
                    {
                        MultiSortMetaItem sort = pItem.MultiSortMeta[i];
                        var key = sort.Field?.ToFirstCharUpper();

                        // Incoming sort fields are mapped onto the entity paths that
                        // ToApplyOrder understands. Any field not named here, including a null
                        // one, sorts by the domain name.
                        if ("ComputerName" == key)
                        {
                            key = "Computer.Name";
                        }
                        else if ("AgentVersion" == key)
                        {
                            key = "Computer.AgentVersion";
                        }
                        else if ("IpAddress" == key)
                        {
                            key = "Computer.IpAddress";
                        }
                        else if ("SessionStart" == key)
                        {
                            key = "SessionStart";
                        }
                        else if ("LogonType" == key)
                        {
                            // The logon type text starts with Interactive or Remote.
                            key = "IsRemote";
                        }
                        else {
                            key = "Domain.FQDN";
                        }

                        // Order 1 means ascending, and every other value means descending. The
                        // first entry passes OrderBy or OrderByDescending, and later entries pass
                        // ThenBy or ThenByDescending. For example, [{ComputerName, 1},
                        // {SessionStart, -1}] sorts by Computer.Name ascending, then by
                        // SessionStart descending.
                        var method = sort.Order == 1 ? "ThenBy" : "ThenByDescending";
                        if (i == 0)
                        {
                            method = sort.Order == 1 ? "OrderBy" : "OrderByDescending";
                        }

                        sqlData = sqlData?.ToApplyOrder(key, method);
                    }
                }

                #endregion sortMulti-field

                #region paging

                // Count runs as its own synchronous database query on the filtered set before Skip
                // and Take. TotalRowCount is therefore the number of matches across all pages, not
                // the size of this page.
                var totalRowCount = sqlData.Count();
                pItem.TotalRowCount = totalRowCount;

                // CurPage starts at 1. With CurPage 3 and PageSize 20, the first 40 rows are
                // skipped and rows 41 to 60 are taken.
                var data = sqlData?.Skip((pItem.CurPage - 1) * pItem.PageSize).Take(pItem.PageSize);

                #endregion paging

                #region mapping

                // The projection flattens each session and its Computer and Domain into
                // SessionsSearchDto, so only these columns are selected.
                var finalData = data.Select(p => new SessionsSearchDto
                {
                    AgentVersion = p.Computer.AgentVersion,
                    IsRemote = p.IsRemote,
                    ComputerName = p.Computer.Name,
                    DomainName = p.Domain.FQDN,
                    IpAddress = p.Computer.IpAddress,
                    SessionStart = p.SessionStart,
                    IsOffline = p.IsOffline
                });

                // finalData is still an unexecuted query when it is assigned. Unless Rows copies
                // it, the page is read from the database only when Rows is enumerated, which is
                // after this method returns and outside its catch, and the context must still be
                // alive then.
                pItem.Rows = finalData;

                #endregion mapping

                // No operation on this path is awaited; Task.FromResult only wraps the result that
                // was already built.
                return await Task.FromResult(new ResultItem(true, pItem, "", System.Net.HttpStatusCode.OK));
            }
            catch (Exception e)
            {
                // The exception text, stack trace included, is logged under the APIError module.
                Singleton<LogHelper>.Instance.Write(e.ToString(), (int)LogModuleEnum.APIError, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                // The caller gets no payload and only the generic message; the exception's details
                // stay in the log.
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, System.Net.HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// Returns dashboard figures across all users, since, unlike GetPaginationData, none of
        /// these queries filter by user. It yields eight values: two current totals and six
        /// seven-day series. Each series uses the same pattern of one grouped query followed by one
        /// gap-filling loop.
        /// </summary>
        public async Task<ResultItem> GetTotalSessionsInfo()
        {
            try
            {
                // Open sessions are those with no SessionEnd, and the two counts split them by
                // IsRemote. Unlike the paged list, these counts do not check whether the domain or
                // computer is deleted. Each query is awaited before the next starts, since one
                // context instance does not run two operations at once.
                var InteractiveLoginCount = await sessionLimit20.t_Sessions.AsNoTracking().CountAsync(p => p.SessionEnd == null && p.IsRemote == false && p.IsDeleted == 0);
                var RemoteLoginCount = await sessionLimit20.t_Sessions.AsNoTracking().CountAsync(p => p.SessionEnd == null && p.IsRemote == true && p.IsDeleted == 0);

                // Subtracting six days, not seven, gives a window of seven calendar days including
                // today. At 10:00 UTC on the 20th, the cutoff is 10:00 on the 14th, so the days 14
                // through 20 are covered. The 14th counts only records after 10:00, because the
                // queries compare with this instant rather than with the start of that day.
                var _7DaysBeforeCurrentDate = DateTime.UtcNow.AddDays(-6);
                var MultiLogonAccessDenied = new List<DateCountDto>();
                // Grouping by CreatedAt.Date makes the database return one count per calendar day
                // of the stored timestamp. A day with no denied multi-logon record produces no
                // group at all, and the loop below fills that gap.
                var Last7DaysMultiLogonAccessDeniedCount = await sessionLimit20
                                                                .t_ActivityDeniedLogs
                                                                .AsNoTracking()
                                                                .Where(p => p.CreatedAt > _7DaysBeforeCurrentDate && p.IsDeleted == 0 && p.ActivityTypeScopeId == (long)ActivityTypeScopeEnum.MulitLogon)
                                                                .GroupBy(p => p.CreatedAt.Date)
                                                                .OrderBy(p => p.Key.Date)
                                                                .Select(p => new
                                                                {
                                                                    Count = p.Count(),
                                                                    Date = p.Key.Date
                                                                }).ToListAsync();
                // Walks the seven days from the cutoff date forward and looks up each one in the
                // grouped list, adding a zero entry when a day is missing. The series therefore
                // always has exactly seven items, oldest first, whatever order the query returned.
                for (int i = 0; i < 7; ++i)
                {
                    // The lookup uses the cutoff's Date, which is midnight, so it matches the
                    // group keys that were also truncated to Date.
                    var findData = Last7DaysMultiLogonAccessDeniedCount.Where(p => p.Date.Equals(_7DaysBeforeCurrentDate.Date.AddDays(i))).FirstOrDefault();

                    if (findData != null)
                    {
                        MultiLogonAccessDenied.Add(new DateCountDto
                        {
                            Count = findData.Count,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                    else
                    {
                        MultiLogonAccessDenied.Add(new DateCountDto
                        {
                            Count = 0,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                }


                // Same query-and-fill pattern as the multi-logon series, for records of the
                // ComputerRestriction scope.
                var ComputerRestrictionDenied = new List<DateCountDto>();
                var Last7DaysComputerRestrictionAccessDeniedCount = await sessionLimit20
                                                                .t_ActivityDeniedLogs
                                                                .AsNoTracking()
                                                                .Where(p => p.CreatedAt > _7DaysBeforeCurrentDate && p.IsDeleted == 0 && p.ActivityTypeScopeId == (long)ActivityTypeScopeEnum.ComputerRestriction)
                                                                .GroupBy(p => p.CreatedAt.Date)
                                                                .OrderBy(p => p.Key.Date)
                                                                .Select(p => new {
                                                                                    Count = p.Count(),
                                                                                    Date = p.Key.Date
                                                                                }).ToListAsync();
                for (int i = 0; i < 7; ++i)
                {
                    var findData = Last7DaysComputerRestrictionAccessDeniedCount.Where(p=>p.Date.Equals(_7DaysBeforeCurrentDate.Date.AddDays(i))).FirstOrDefault();

                    if (findData != null)
                    {
                        ComputerRestrictionDenied.Add(new DateCountDto
                        {
                            Count = findData.Count,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                    else {
                        ComputerRestrictionDenied.Add(new DateCountDto
                        {
                            Count = 0,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                }


                // Same pattern again, for records of the MFALogon scope.
                var MFALogonDenied = new List<DateCountDto>();
                var Last7DaysMFALogonAccessDeniedCount = await sessionLimit20
                                                                .t_ActivityDeniedLogs
                                                                .AsNoTracking()
                                                                .Where(p => p.CreatedAt > _7DaysBeforeCurrentDate
                                                                    && p.IsDeleted == 0
                                                                    && p.ActivityTypeScopeId == (long)ActivityTypeScopeEnum.MFALogon
                                                                )
                                                                .GroupBy(p => p.CreatedAt.Date)
                                                                .OrderBy(p => p.Key.Date)
                                                                .Select(p => new
                                                                {
                                                                    Count = p.Count(),
                                                                    Date = p.Key.Date
                                                                })
                                                                .ToListAsync();
                for (int i = 0; i < 7; ++i)
                {
                    var findData = Last7DaysMFALogonAccessDeniedCount.Where(p => p.Date.Equals(_7DaysBeforeCurrentDate.Date.AddDays(i))).FirstOrDefault();

                    if (findData != null)
                    {
                        MFALogonDenied.Add(new DateCountDto
                        {
                            Count = findData.Count,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                    else {
                        MFALogonDenied.Add(new DateCountDto
                        {
                            Count = 0,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                }

                // Same pattern again, for records of the IpRestriction scope.
                var IPRestrictionDenied = new List<DateCountDto>();
                var Last7DaysIPRestrictionAccessDeniedCount = await sessionLimit20
                                                                .t_ActivityDeniedLogs
                                                                .AsNoTracking()
                                                                .Where(p => p.CreatedAt > _7DaysBeforeCurrentDate
                                                                    && p.IsDeleted == 0
                                                                    && p.ActivityTypeScopeId == (long)ActivityTypeScopeEnum.IpRestriction
                                                                )
                                                                .GroupBy(p => p.CreatedAt.Date)
                                                                .OrderBy(p => p.Key.Date)
                                                                .Select(p => new
                                                                {
                                                                    Count = p.Count(),
                                                                    Date = p.Key.Date
                                                                })
                                                                .ToListAsync();
                for (int i = 0; i < 7; ++i)
                {
                    var findData = Last7DaysIPRestrictionAccessDeniedCount.Where(p => p.Date.Equals(_7DaysBeforeCurrentDate.Date.AddDays(i))).FirstOrDefault();

                    if (findData != null)
                    {
                        IPRestrictionDenied.Add(new DateCountDto
                        {
                            Count = findData.Count,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                    else {
                        IPRestrictionDenied.Add(new DateCountDto
                        {
                            Count = 0,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                }


                // The logon series count sessions by the day of UserLogonTime, including sessions
                // that have since ended. They measure logons started per day rather than sessions
                // still open. IsRemote false selects interactive logons.
                var InteractiveLogon = new List<DateCountDto>();
                var Last7DaysInteractiveLogonCount =
                    await sessionLimit20.t_Sessions.AsNoTracking()
                    .Where(p => p.UserLogonTime > _7DaysBeforeCurrentDate && p.IsRemote == false && p.IsDeleted == 0)
                    .GroupBy(p => p.UserLogonTime.Date)
                    .OrderBy(p => p.Key.Date)
                    .Select(p => new
                    {
                        Count = p.Count(),
                        Date = p.Key.Date
                    }).ToListAsync();
                for (int i = 0; i < 7; ++i)
                {
                    var findData = Last7DaysInteractiveLogonCount.Where(p => p.Date.Equals(_7DaysBeforeCurrentDate.Date.AddDays(i))).FirstOrDefault();

                    if (findData != null)
                    {
                        InteractiveLogon.Add(new DateCountDto
                        {
                            Count = findData.Count,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                    else {
                        InteractiveLogon.Add(new DateCountDto
                        {
                            Count = 0,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                }


                // The remote counterpart of the interactive series, selected with IsRemote true
                // and filled to seven days the same way.
                var RemoteLogon = new List<DateCountDto>();
                var Last7DaysRemoteLogonCount =
                    await sessionLimit20.t_Sessions.AsNoTracking()
                    .Where(p => p.UserLogonTime > _7DaysBeforeCurrentDate && p.IsRemote == true && p.IsDeleted == 0)
                    .GroupBy(p => p.UserLogonTime.Date)
                    .OrderBy(p => p.Key.Date)
                    .Select(p => new
                    {
                        Count = p.Count(),
                        Date = p.Key.Date
                    }).ToListAsync();
                for (int i = 0; i < 7; ++i)
                {
                    var findData = Last7DaysRemoteLogonCount.Where(p => p.Date.Equals(_7DaysBeforeCurrentDate.Date.AddDays(i))).FirstOrDefault();

                    if (findData != null)
                    {
                        RemoteLogon.Add(new DateCountDto
                        {
                            Count = findData.Count,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                    else {
                        RemoteLogon.Add(new DateCountDto
                        {
                            Count = 0,
                            Date = _7DaysBeforeCurrentDate.AddDays(i).Date
                        });
                    }
                }

                // Each list handed over here holds seven entries, oldest day first, with zeros for
                // days that had no records.
                var resultItem = new DashboardCartDto
                {
                    InteractiveLoginCount = InteractiveLoginCount,
                    RemoteLoginCount = RemoteLoginCount,
                    Last7DaysMultiLogonAccessDeniedCount = MultiLogonAccessDenied,
                    Last7DaysComputerRestrictionAccessDeniedCount = ComputerRestrictionDenied,
                    Last7DaysIPRestrictionAccessDeniedCount = IPRestrictionDenied,
                    Last7DaysMFALogonAccessDeniedCount = MFALogonDenied,
                    Last7DaysInteractiveLogonCount = InteractiveLogon,
                    Last7DaysRemoteLogonCount = RemoteLogon
                };

                // Every query above was awaited, so the result is complete; Task.FromResult only
                // wraps it.
                return await Task.FromResult(new ResultItem(true, resultItem, "", System.Net.HttpStatusCode.OK));
            }
            catch (Exception e)
            {
                Singleton<LogHelper>.Instance.Write(e.ToString(), (int)LogModuleEnum.APIError, true, methodName: MethodBase.GetCurrentMethod().DeclaringType.Name);
                // As in the paged query, the caller gets no payload and only the generic message,
                // while the details go to the log.
                return await Task.FromResult(new ResultItem(false, null, MessageConstants.UnwantedErrorOccurred, System.Net.HttpStatusCode.OK));
            }
        }
    }
}
