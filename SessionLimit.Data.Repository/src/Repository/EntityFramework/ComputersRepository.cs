/*
 * Reads agent and computer data for a dashboard: summary counts of agents by logon recency and
 * heartbeat freshness, a searchable, filterable, sortable and paged grid over the computer-agent
 * view, and the open sessions of chosen computers. Both dashboard methods first read the agent
 * settings through the settings repository to work out how many seconds without a heartbeat make
 * an agent offline. They then query the shared database context. The dashboard methods catch every
 * exception, log it with a numeric code and return a failed ResultItem, while the session lookup
 * lets exceptions reach its caller.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Settings;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Model.Models.View;
using SessionLimit.Web.Common;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Repository.EntityFramework;

/// <summary>
/// Extends the generic Entity Framework base over t_Computers, but every query in this class goes
/// through the context field below rather than through base members.
/// </summary>
public class ComputersRepository : EntityFrameworkRepositoryBase<t_Computers, SessionLimit20Arge>,
    IComputersRepository
{
    #region Constructor

    /// <summary>
    /// Same context instance handed to the base class, kept here so the methods can reach
    /// t_Computers and vw_ComputerAgent directly.
    /// </summary>
    private readonly SessionLimit20Arge sessionLimit20;
    /// <summary>
    /// Source of the agent settings row whose JSON sets the heartbeat-based offline threshold.
    /// </summary>
    private readonly ISettingsRepository _settingsRepository;

    // Constructor
    public ComputersRepository(SessionLimit20Arge dbContext, ISettingsRepository settingsRepository) : base(dbContext)
    {
        sessionLimit20 = dbContext;
        _settingsRepository = settingsRepository;
    }

    #endregion

    #region Member

    /// <summary>
    /// Builds the dashboard cards. TotalAgent counts non-deleted computers whose LastLogonTimestamp
    /// is within the last 60 days. OnlineAgent counts non-deleted computers whose last heartbeat is
    /// within the offline threshold. OfflineAgent counts the TotalAgent set minus those with a
    /// fresh heartbeat, and InactiveComputerAccount is every non-deleted computer outside the
    /// 60-day logon window. Each count is a separate database round trip.
    /// </summary>
    public async Task<ResultItem> GetTotalAgentsInfo()
    {
        try
        {
            // Fixed 60-day window, in UTC, that separates agents from inactive computer accounts.
            var _60DaysBeforeCurrentDate = DateTime.UtcNow.AddDays(-60);

            var resTotalAgent = await sessionLimit20.t_Computers.CountAsync(p => p.LastLogonTimestamp > _60DaysBeforeCurrentDate && p.IsDeleted==0);

            // Threshold in seconds; 60 is used when no agent settings row exists.
            var maxOfflineAgentTime = 60;
            
            // Agent ayarlarını getir
            var agentSettings = await _settingsRepository.Get(p=>p.RowGUID==SettingsType.AgentSettings);
            
            if (agentSettings != null)
            {
                var ss = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingsDto>(agentSettings.JSON);
                // Threshold is the heartbeat interval times the allowed missed heartbeats, with 3
                // used when that setting is 0: an interval of 30 with MissingHeartbeat 0 gives 90
                // seconds, and with MissingHeartbeat 5 gives 150.
                maxOfflineAgentTime = ss.HeartbeatInterval * (ss.MissingHeartbeat == 0 ? 3 : ss.MissingHeartbeat);
            }
            
            // Offline/Online ayrımı için tarih
            var MaxOfflineTime = DateTime.UtcNow.AddSeconds(maxOfflineAgentTime * -1);
           
            // A heartbeat at or after the cutoff counts as online; this count does not apply the
            // 60-day logon filter.
            var onlineAgentCount = await sessionLimit20.t_Computers
                .AsNoTracking()  
                .Where(p =>p.LastHeartBeat >= MaxOfflineTime && p.IsDeleted==0)
                .CountAsync();

            // Offline means an agent, as counted in resTotalAgent, without a heartbeat within the
            // threshold.
            var offlineAgentCount = await sessionLimit20.t_Computers.AsNoTracking().CountAsync(p => p.LastLogonTimestamp > _60DaysBeforeCurrentDate && p.IsDeleted==0 && !(p.LastHeartBeat >= MaxOfflineTime));
            
            var totalComputerCount = await sessionLimit20.t_Computers.AsNoTracking().CountAsync(p => p.IsDeleted == 0);
            
           // Example: 120 non-deleted computers, 95 of them logged on within 60 days, gives 25
           // inactive accounts.
           var inactiveComputerAccount = totalComputerCount - resTotalAgent;

            var result = new AgentDashboardCartDto
            {
                TotalAgent = resTotalAgent,
                TotalComputer=totalComputerCount,
                OnlineAgent = onlineAgentCount,
                OfflineAgent = offlineAgentCount,
                InactiveComputerAccount = inactiveComputerAccount
            };

            // Task.FromResult only wraps the already built result; the DTO travels as the
            // ResultItem payload.
            return await Task.FromResult(new ResultItem(true, result));
        }
        catch (System.Exception ex)
        {
            // Full exception text is logged under code 8012 with the class name as source; callers
            // only see a false ResultItem.
            Singleton<LogHelper>.Instance.Write(ex.ToString(), 8012, true, null,
                MethodBase.GetCurrentMethod()!.DeclaringType!.Name);

            return await Task.FromResult(new ResultItem(false));
        }
    }

    /// <summary>
    /// Produces one page of the agent grid from vw_ComputerAgent. The query is narrowed in order by
    /// the global search text, the per-column Filters, and then the CustomFilter entries. It is
    /// then sorted, counted, paged and mapped to AgentDashboardSearchDto rows with an
    /// Online/Offline label from the heartbeat threshold. The same pItem is filled with
    /// TotalRowCount and Rows and returned as the payload.
    /// </summary>
    public async Task<ResultItem> GetAgentDashboardPaginationData(PaginationItem<AgentDashboardSearchDto> pItem)
    {
        try
        {
            // Same threshold rule as GetTotalAgentsInfo; here it only labels rows and does not
            // filter them.
            var maxOfflineAgentTime = 60;
            
            // Agent ayarlarını getir
            var agentSettings = await _settingsRepository.Get(p=>p.RowGUID==SettingsType.AgentSettings);
            
            if (agentSettings != null)
            {
                var ss = Singleton<JsonHelper>.Instance.DeserializeObject<AgentSettingsDto>(agentSettings.JSON);
                maxOfflineAgentTime = ss.HeartbeatInterval * (ss.MissingHeartbeat == 0 ? 3 : ss.MissingHeartbeat);
            }
            
            // Starts as a database query and stays one until a text filter switches it to
            // in-memory evaluation.
            var query = sessionLimit20.vw_ComputerAgent
                .AsNoTracking()
                .AsQueryable();

            if (pItem.GlobalSearch.IsNotNullOrEmpty())
            {
                pItem.GlobalSearch.ToFirstCharUpper();

                if (pItem.GlobalSearch.IsNotNullOrEmpty())
                {
                    // A search string that parses as a date matches heartbeats from that day's
                    // midnight up to and including the next midnight.
                    var date = DateTime.TryParse(pItem.GlobalSearch, out var tmpDate);
                    
                    if (date)
                    {
                        var fromDate = tmpDate.Date;
                        var toDate = tmpDate.Date.AddDays(1);

                        query = query.Where(x => (x.LastHeartBeat >= fromDate) && (x.LastHeartBeat <= toDate));
                    }
                    else
                    {
                        var oValStr = pItem.GlobalSearch.ToLower();

                        // Typing online or offline filters on whether the view's SessionEnd is
                        // null, which is a different test from the heartbeat-based label given to
                        // each row later.
                        if (oValStr == "Online".ToLowerEng())
                        {
                            query = query.Where(p => p.SessionEnd == null)
                                .AsQueryable();
                        }
                        else if (oValStr == "Offline".ToLowerEng())
                        {
                            query = query.Where(p => p.SessionEnd != null)
                                .AsQueryable();
                        }
                        else
                        {
                            // Otherwise the lowercased text is matched as a substring of any of
                            // six columns; IpAddress is compared without lowercasing.
                            query = query.Where(x =>

                                ( x.OperatingSystem != null && x.OperatingSystem!.ToLower()
                                     .Contains(oValStr))
                                || ( x.AgentVersion != null && x.AgentVersion!.ToLower()
                                    .Contains(oValStr))
                                || x.ComputerName.ToLower()
                                    .Contains(oValStr)
                                || x.ComputerDomainName!.ToLower()
                                    .Contains(oValStr)
                                || (x.IpAddress != null && x.IpAddress!.Contains(oValStr))
                                || x.LastLoggedUserName!.ToLower()
                                    .Contains(oValStr)
                            );
                        }
                    }
                }
            }


            if (pItem.Filters != null)
            {
                // Each Filters entry maps a column key to a JSON object whose value property holds
                // the search text; entries with empty values are skipped, and keys outside the
                // switch are ignored.
                foreach (var itm in pItem.Filters)
                {
                    var col = itm.Key.ToFirstCharUpper();

                    // Value is turned into a string and parsed with JObject.Parse, so it must be a
                    // JSON object; a parse failure lands in the catch block.
                    dynamic oVal = JObject.Parse(Convert.ToString(itm.Value)!);

                    string valueStr = Convert.ToString(oVal.value);

                    var oValStr = valueStr.ToLowerEng()!;

                    var matchMode = ((string)Convert.ToString(oVal.matchMode)).ToFirstCharUpper(true);

                    if (!valueStr.IsNullOrEmpty())
                    {
                        switch (col)
                        {
                            case "OperatingSystem":
                                // AsEnumerable makes this filter and every later filter, the
                                // sorting, the count and the paging run in memory over all rows
                                // the view returns at this point, so the database does no further
                                // narrowing.
                                query = query.AsEnumerable().Where(x => (x.OperatingSystem != null &&
                                        x.OperatingSystem.ToLower()
                                            .Contains(oValStr))).AsQueryable();

                                break;

                            case "AgentVersion":
                                query = query.AsEnumerable().Where(x =>(x.AgentVersion != null &&
                                        x.AgentVersion.ToLower()
                                            .Contains(oValStr))).AsQueryable();

                                break;

                            case "ComputerName":
                                query = query.AsEnumerable().Where(x =>( x.ComputerName != null &&
                                        x.ComputerName.ToLower()
                                            .Contains(oValStr))).AsQueryable();

                                break;

                            case "ComputerDomainName":
                                query = query.AsEnumerable().Where(x =>( x.ComputerDomainName != null &&
                                        x.ComputerDomainName.ToLower()
                                            .Contains(oValStr))).AsQueryable();

                                break;

                            case "IpAddress":
                                query = query.AsEnumerable().Where(x =>( x.IpAddress != null &&
                                        x.IpAddress.Contains(oValStr))).AsQueryable();

                                break;

                            case "LastLoggedUserName":
                                query = query.AsEnumerable().Where(x =>( x.LastLoggedUserName != null &&
                                        x.LastLoggedUserName.ToLower().Contains(oValStr))).AsQueryable();

                                break;

                            // Only the exact value online selects open sessions; any other
                            // non-empty value selects rows with SessionEnd set.
                            case "OnlineOfflineInfo":
                                if (oValStr == "Online".ToLowerEng())
                                {
                                    query = query.Where(p => p.SessionEnd == null);
                                }
                                else
                                {
                                    query = query.Where(p => p.SessionEnd != null);
                                }

                                break;

                            case "LastCommunicationDate":
                                // Text goes through ToDateDef with the current UTC time supplied
                                // as the default, and the filter then selects that calendar day up
                                // to and including the following midnight.
                                var valTmp = valueStr.ToDateDef(DateTime.UtcNow);

                                var fromDate = valTmp.Date;
                                var toDate = valTmp.Date.AddDays(1);

                                query = query.Where(x => x.LastHeartBeat >= fromDate && x.LastHeartBeat <= toDate);

                                break;
                        }
                    }
                }
            }


            if (pItem.CustomFilter != null)
            {
                // CustomFilter items carry Field and Value; an item is skipped when Value is null
                // or its string form is empty, and unmatched fields do nothing.
                for (var i = 0; i < pItem.CustomFilter.Length; i++)
                {
                    var jsonStr = pItem.CustomFilter[i];

                    var col = jsonStr.Field.ToFirstCharUpper();

                    var oVal = jsonStr.Value;

                    if (oVal != null)
                    {
                        // This if has no braces, so it governs the whole switch below.
                        if (!oVal.ToString()!.IsNullOrEmpty())

                            switch (col)
                            {
                                case "OperatingSystem":

                                    var oValOs = oVal.ToString().ToLowerEng();

                                    query = query.AsEnumerable().Where(x => (x.OperatingSystem != null &&
                                            x.OperatingSystem.ToLower()
                                                .Contains(oValOs!))).AsQueryable();

                                    break;

                                case "AgentVersion":

                                    var oValAgentv = oVal.ToString().ToLowerEng();

                                    query = query.AsEnumerable().Where(x =>( x.AgentVersion != null &&
                                            x.AgentVersion.ToLower()
                                                .Contains(oValAgentv!))).AsQueryable();

                                    break;

                                case "ComputerName":

                                    var oValCmpName = oVal.ToString().ToLowerEng();

                                    query = query.AsEnumerable().Where(x => (
                                         x.ComputerName.ToLower()
                                                .Contains(oValCmpName!))).AsQueryable();

                                    break;

                                case "ComputerDomainName":

                                    var oValCmpDomanName = oVal.ToString().ToLowerEng();

                                    query = query.AsEnumerable().Where(x => (
                                         x.ComputerDomainName.ToLower()
                                                .Contains(oValCmpDomanName!))).AsQueryable();

                                    break;

                                case "IpAddress":

                                    var oValIpAdr = oVal.ToString().ToLowerEng();

                                    query = query.AsEnumerable().Where(x => ( x.IpAddress != null &&
                                            x.IpAddress.Contains(oValIpAdr))).AsQueryable();

                                    break;

                                case "LastLoggedUserName":

                                    var oValLoginUserName = oVal.ToString().ToLowerEng();

                                    query = query.AsEnumerable().Where(x =>( x.LastLoggedUserName != null &&
                                            x.LastLoggedUserName.ToLower().Contains(oValLoginUserName))).AsQueryable();

                                    break;

                                case "LastLoggedUserDomainName":

                                    var oValDomainName = oVal.ToString().ToLowerEng();

                                    break;

                                // Same rule as in Filters: online selects SessionEnd null, and
                                // anything else selects SessionEnd not null.
                                case "OnlineOfflineInfo":

                                    var oValIsOlline = oVal.ToString().ToLowerEng();

                                    if (oValIsOlline == "Online".ToLowerEng())
                                    {
                                        query = query.Where(p => p.SessionEnd == null).AsQueryable();
                                    }
                                    else
                                    {
                                        query = query.Where(p => p.SessionEnd != null).AsQueryable();
                                    }

                                    break;

                                case "LastCommunicationDate":

                                    // Here Value is expected to deserialize to a string array;
                                    // only its first element is read as the date, and the window
                                    // is again that day up to and including the next midnight.
                                    var tmpDate = Singleton<JsonHelper>.Instance.DeserializeObject<string[]>(oVal)[0]
                                        .ToDateDef(DateTime.UtcNow);

                                    var fromDate = tmpDate.Date;
                                    var toDate = tmpDate.Date.AddDays(1);

                                    query = query.Where(x => x.LastHeartBeat >= fromDate && x.LastHeartBeat <= toDate);

                                    break;
                            }
                    }
                }
            }

            // Default order by computer name, applied before any client sort.
            query = query?.OrderBy(p => p.ComputerName);
            

            // Each sort entry calls OrderBy or OrderByDescending again instead of ThenBy, so a
            // later entry replaces the earlier order and the last entry decides the result; Order
            // 1 means ascending, and any other value means descending.
            if (pItem.MultiSortMeta?.Count() > 0)
            {
                for (var i = 0; i < pItem.MultiSortMeta.Count(); i++)
                {
                    var jsonStr = pItem.MultiSortMeta[i];

                    var column = jsonStr.Field?.ToFirstCharUpper();

                    var strOrder = jsonStr.Order == 1 ? "OrderBy" : "OrderByDescending";

                    switch (column)
                    {
                        // Sorting on this column leaves the current order unchanged.
                        case "LastLoggedUserDomainName":

                            break;

                        case "OperatingSystem":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.OperatingSystem);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.OperatingSystem);
                            }

                            break;

                        case "AgentVersion":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.AgentVersion);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.AgentVersion);
                            }

                            break;

                        case "ComputerName":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.ComputerName);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.ComputerName);
                            }

                            break;

                        case "ComputerDomainName":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.ComputerDomainName);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.ComputerDomainName);
                            }

                            break;

                        case "IpAddress":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.IpAddress);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.IpAddress);
                            }

                            break;

                        case "LastLoggedUserName":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.LastLoggedUserName);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.LastLoggedUserName);
                            }

                            break;

                        // Ascending here orders by LastHeartBeat newest first, so the agents heard
                        // from most recently, which are the ones labelled Online, come first.
                        case "OnlineOfflineInfo":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderByDescending(p => p.LastHeartBeat);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderBy(p => p.LastHeartBeat);
                            }

                            break;

                        case "LastCommunicationDate":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.LastHeartBeat);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.LastHeartBeat);
                            }

                            break;
                        
                        case "LastLogon":
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.LastLogon);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.LastLogon);
                            }

                            break;

                        // Fields not listed, including a null Field, sort by ComputerId.
                        default:
                            if (strOrder == "OrderBy")
                            {
                                query = query?.OrderBy(p => p.ComputerId);
                            }
                            else if (strOrder == "OrderByDescending")
                            {
                                query = query?.OrderByDescending(p => p.ComputerId);
                            }

                            break;
                    }
                }
            }

            

            // Count is taken after all filters and before paging, so the grid can show the total
            // number of matching rows.
            pItem.TotalRowCount = query.Count();
            
            // CurPage is 1-based: CurPage 3 with PageSize 20 skips 40 rows and returns rows 41 to
            // 60.
            var mdQuery = query
                .Skip((pItem.CurPage - 1) * pItem.PageSize)
                .Take(pItem.PageSize)
                .ToList();

            // Cutoff is computed after the rows are loaded, and a row is Offline when its last
            // heartbeat is strictly older than the cutoff. With a 90-second threshold, a heartbeat
            // two minutes old reads Offline and one a minute old reads Online.
            var maxOffTime = DateTime.UtcNow.AddSeconds(maxOfflineAgentTime * -1);

            // Projection runs in memory over the loaded page; null OperatingSystem and
            // AgentVersion become empty strings.
            var res = mdQuery.Select(p=>new AgentDashboardSearchDto
            {
                ComputerId = p.ComputerId,
                ComputerName = p.ComputerName,
                ComputerDomainName = p.ComputerDomainName,
                IpAddress = p.IpAddress,
                OnlineOfflineInfo = p.LastHeartBeat < maxOffTime ? "Offline" : "Online",
                LastCommunicationDate = p.LastHeartBeat,
                LastLoggedUserName= p.LastLoggedUserName,
                OperatingSystem = p.OperatingSystem ?? string.Empty,
                AgentVersion = p.AgentVersion ?? string.Empty,
                LastLogon=p.LastLogon
            });
            
            // Rows is a deferred projection over the page list, so each enumeration runs the
            // Select again and builds new DTO objects.
            pItem.Rows = res.AsQueryable();

            return await Task.FromResult(new ResultItem(true, pItem));
        }
        catch (System.Exception ex)
        {
            // Logged under code 8011; pItem is not returned on failure.
            Singleton<LogHelper>.Instance.Write(ex.ToString(), 8011, true, null,
                MethodBase.GetCurrentMethod()!.DeclaringType!.Name);

            return await Task.FromResult(new ResultItem(false));
        }
    }
    
    /// <summary>
    /// Returns, for the given computer ids, only computers that have at least one open (SessionEnd
    /// null) non-deleted session, each with the ids of those open sessions. Computers without open
    /// sessions and ids not found are absent, and an empty id list yields an empty list. Exceptions
    /// are not caught here.
    /// </summary>
    public async Task<List<t_ComputersDto>> GetComputersSessions(List<long> computerIdList)
    {
        // Contains on the id list becomes a membership test inside the query, and the Select
        // projection decides which columns come back.
        var comList = await sessionLimit20.t_Computers
            .AsNoTracking()
            .Include(p=>p.Sessions)
            .Where(p => 
                computerIdList.Contains(p.Id) && 
                p.Sessions.Any(x=>x.SessionEnd== null && x.IsDeleted==0)
             )
            .Select(p=>new t_ComputersDto {Id=p.Id, t_Sessions = p.Sessions.Where(x => x.SessionEnd == null&& x.IsDeleted==0).Select(x=>new t_SessionsDto {Id = x.Id}).ToList() })
            .ToListAsync();
        
        return comList;
    }
    
    #endregion
}
