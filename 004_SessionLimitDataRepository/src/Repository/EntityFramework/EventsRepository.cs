using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Data.Repository.Utility;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Event;
using SessionLimit.Model.Enums;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Base;
using SessionLimit.Web.Common.Items;
using Jaltevex.Helpers.Utility;

namespace SessionLimit.Data.Repository.Repository.EntityFramework;

public class EventsRepository : EntityFrameworkRepositoryBase<t_Events, SessionLimit20Arge>, IEventsRepository
{
    private readonly SessionLimit20Arge sessionLimit20;
    private readonly IMapper _mapper;

    public EventsRepository(SessionLimit20Arge dbContext, IMapper mapper) : base(dbContext)
    {
        sessionLimit20 = dbContext;
        _mapper = mapper;
    }
    /// <summary>
    /// Filters events that have a session by search text, date range, user, computer and activity
    /// type, newest first. Total counts every match; only the page is loaded.
    /// </summary>
    public async Task<ResultItem> GetPaginationData(PaginationItem<EventsSearchDto> pItem, bool pagination, int? timezone)
    {
        var oVal = pItem.Item.SearchTxt ?? "";
        var activityType = pItem.Item.ActivityTypeId ?? "";
        // A missing range runs from 2000-01-01 to the current UTC time.
        var fromDate = pItem.Item.FromDate ?? new DateTime(2000, 1, 1);
        var toDate = pItem.Item.ToDate ?? DateTime.UtcNow;
        bool boolResult = false;
        IQueryable<t_Events> query = null;
        string value = "";
        string valueC = "";
        query = sessionLimit20.t_Events.AsQueryable().AsNoTracking().Include("DomainControllers").Include("ActivityTypeScope").Include("Session").Include("Session.User").Include("Session.Computer").Include("Session.User.Domain").Where(a => a.Session != null);
        if (oVal.ToLower().Trim() != "")
            query = query.Where(x => (x.DomainControllers != null && x.DomainControllers.Name.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.User.SamAccountName.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.User.Domain.FQDN.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.Computer.Name.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.Computer.IpAddress.ToLower().Contains(oVal.ToLower())) ||
                (x.ActivityTypeScope.ScopeName.ToLower().Contains(oVal.ToLower()))
                );

        // Each bound is converted to UTC, then checked against the data. If no event falls on the
        // wanted side of the converted bound, the bound moves by -timezone hours. For example,
        // timezone 3 moves it three hours earlier. Each check is a separate database query.
        if (timezone != 0)
        {
            fromDate = fromDate.ConvertTo_StartDateWithTimezoneToUtc(timezone);
            boolResult = query.FirstOrDefault(a => a.CreatedAt >= fromDate) == null ? false : true;
            fromDate = boolResult == false ? fromDate.AddHours((double)-timezone) : fromDate;

            toDate = toDate.ConvertTo_EndDateWithTimezoneToUtc(timezone);
            boolResult = query.FirstOrDefault(a => a.CreatedAt <= toDate) == null ? false : true;
            toDate = boolResult == false ? toDate.AddHours((double)-timezone) : toDate;
        }

        // Joins sessions and users through left joins, and the user join matches on ObjectSid. It
        // still selects every event row.
        if (pItem.Item.UserSid != null)
        {
            query = from em in query
                    join sw in sessionLimit20.t_Sessions on em.SessionId equals sw.Id into swGp
                    from sess in swGp.Where(x => x.Id == em.SessionId).DefaultIfEmpty()
                    join sr in sessionLimit20.t_Users on sess.UserId equals sr.Id into srGp
                    from usr in srGp.Where(x => x.ObjectSid == pItem.Item.UserSid).DefaultIfEmpty() // kullanıcıyi listeden cekiyoruz.
                    select em;
        }

        if (pItem.Item.ComputerSid != null)
        {
            query = from e in query
                    join sc in sessionLimit20.t_Sessions on e.SessionId equals sc.Id
                    where sc.Computer.ObjectSid == pItem.Item.ComputerSid
                    select e;
        }
        if (activityType.Trim() != "")
        {
            query = query.Where(x => x.ActivityTypeShortName == activityType);
        }
        // The date filter comes after the timezone checks, so those checks look at rows outside
        // the final range too.
        query = query.Where(a => a.CreatedAt >= fromDate && a.CreatedAt <= toDate);
        query = query.OrderByDescending(x => x.CreatedAt);
        // Counts before Skip/Take so Total is the full number of matches, not the page size.
        var count = await query.CountAsync();


        if (pagination)
            query = query.Skip(pItem.PaginationRequest.PageSize * pItem.PaginationRequest.PageIndex).Take(pItem.PaginationRequest.PageSize);

        var eventList = await query.ToListAsync();

        foreach (var sr in eventList)
        {

            // SubValue holds ';'-separated "key=value" entries.
            var eventSubValueList = sr.SubValue.Split(";");
            List<string> newSubValueList = new List<string>();
            foreach (var subV in eventSubValueList)
            {
                // A UserObjectGuid entry becomes "UserObjectSid=<sid>", and the session's UserId
                // points to that user. At that moment SubValue is rewritten from only the entries
                // collected so far.
                if (subV.ToLower().Contains("userobjectguid"))
                {
                    var vlist = subV.Split("=");
                    var userObjectGuid = Guid.Parse(vlist[1]);
                    // One database lookup per such entry. The Guid.Parse and user dereference
                    // throw on a bad value or an unknown guid.
                    var user = sessionLimit20.t_Users.FirstOrDefault(a => a.UniqueSystemID == userObjectGuid);
                    newSubValueList.Add("UserObjectSid=" + user.ObjectSid);
                    sr.Session.UserId = user.Id;
                    sr.SubValue = string.Join(";", newSubValueList);
                    continue;
                }

                newSubValueList.Add(subV.ToString());

            }


            #region TarihTimezone
            if (timezone != 0)
            {
                // Runs one query per loaded event, against the filtered and paged query. CreatedAt
                // shifts by +timezone hours only when no row in it has that exact time.
                boolResult = query.FirstOrDefault(a => a.CreatedAt == sr.CreatedAt) == null ? false : true;
                sr.CreatedAt = boolResult == false ? sr.CreatedAt.AddHours((double)timezone) : sr.CreatedAt;


            }


            #endregion
        }

        MultiSessionResponseDto result = new MultiSessionResponseDto();
        result.EventsList = _mapper.Map<List<t_EventsDto>>(eventList);
        result.Total = count;
        // Example: 45 matches with PageSize 20 give 3 pages.
        result.TotalPage = (int)Math.Ceiling((double)count / (double)pItem.PaginationRequest.PageSize);

        return new ResultItem(true, data: result);
    }
    public async Task<ResultItem> GetSessionLastEvent(long pSessionId)
    {
        ResultItem result = new ResultItem(false);
        // Latest event of the session. With no match, IsOk stays false and Data is an empty
        // MultiSessionResponseDto.
        var query = sessionLimit20.t_Events.AsNoTracking().OrderByDescending(a => a.CreatedAt).FirstOrDefault(a => a.SessionId == pSessionId);

        if (query == null || query.Id <= 0)
        {
            result.Message = "GetSessionLastEvent Error";
            result.Data = new MultiSessionResponseDto();

            return await Task.FromResult(result);
        }

        result.IsOk = true;
        result.Data = query;
        return await Task.FromResult(result);
    }
    /// <summary>
    /// The 20 newest events of a user. The user comes from the newest event, and is null when there
    /// are none.
    /// </summary>
    public async Task<ResultItem> GetUserLast20Event(long userId)
    {
        var query = sessionLimit20.t_Events.AsNoTracking().Include("ActivityTypeScope").Include("Session").Include("Session.User").AsQueryable().
            Where(p => p.Session.UserId == userId).OrderByDescending(p => p.CreatedAt).Take(20).ToList();

        LastEventResponseDto result = new LastEventResponseDto();

        result.User = _mapper.Map<t_UsersDto>(query.FirstOrDefault()?.Session.User);

        List<t_EventsDto> lastEventList = new List<t_EventsDto>();

        foreach (var en in query)
        {
            // Session and the scope are cleared before mapping, so only the flat event is mapped.
            // The scope name is copied over by hand, using StringValue and falling back to
            // Description.
            en.Session = null;
            var atsn = en.ActivityTypeScope.StringValue ?? en.ActivityTypeScope.Description;
            en.ActivityTypeScope = null;
            var mapEvent = _mapper.Map<t_EventsDto>(en);
            mapEvent.ActivityTypeScopeName = atsn;
            lastEventList.Add(mapEvent);
        }

        result.EventList = lastEventList;

        return await Task.FromResult(new ResultItem(true, data: result));
    }

    public async Task<ResultItem> GetComputerLast20Event(long computerId)
    {
        var query = sessionLimit20.t_Events.AsNoTracking().Include("ActivityTypeScope").Include("Session").Include("Session.Computer").Include("Session.User").AsQueryable().
             Where(p => p.Session.ComputerId == computerId).OrderByDescending(p => p.CreatedAt).Take(20).ToList();
        LastEventResponseDto result = new LastEventResponseDto();
        result.Computer = _mapper.Map<t_ComputersDto>(query.FirstOrDefault()?.Session.Computer);

        List<t_EventsDto> lastEventList = new List<t_EventsDto>();

        foreach (var en in query)
        {
            var samAccountName = string.Empty;
            // Read before Session is cleared below.
            samAccountName = en.Session.User.SamAccountName;
            en.Session = null;
            var atsn = en.ActivityTypeScope.StringValue ?? en.ActivityTypeScope.Description;
            en.ActivityTypeScope = null;
            var mapEvent = _mapper.Map<t_EventsDto>(en);
            mapEvent.ActivityTypeScopeName = atsn;
            mapEvent.SamAccountName = samAccountName;
            lastEventList.Add(mapEvent);
        }

        result.EventList = lastEventList;

        return await Task.FromResult(new ResultItem(true, data: result));
    }

    /// <summary>
    /// One row per session, holding its newest event. The cast on IsRemote throws when it is null.
    /// </summary>
    public async Task<ResultItem> GetUsersLastEventList(PaginationItem<DasboardSessionDto> pItem, bool pagination, int timezone)
    {
        var oVal = pItem.Item.SearchTxt ?? "";
        var isRemote = (bool)pItem.Item.IsRemote;
        var fromDate = pItem.Item.FromDate;
        var toDate = pItem.Item.ToDate;
        bool boolResult = false;
        IQueryable<t_Events> query = null;
        string value = "";
        string valueC = "";
        query = sessionLimit20.t_Events.AsQueryable().AsNoTracking().Include("ActivityTypeScope").Include("Session").Include("Session.User").Include("Session.Computer").Where(a => a.Session != null);

        if (oVal.ToLower().Trim() != "")
            query = query.Where(x => (x.Session.User.SamAccountName.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.Computer.Name.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.Computer.IpAddress.ToLower().Contains(oVal.ToLower())));

        if (pItem.Item.ComputerId != null)
            query = query.Where(a => a.Session.ComputerId == Convert.ToUInt64(pItem.Item.ComputerId));
        if (pItem.Item.UserId != null)
            query = query.Where(a => a.Session.UserId == Convert.ToUInt64(pItem.Item.UserId));

        query = query.Where(a => a.IsRemote == isRemote);

        // Built before the date filter, so Total counts the distinct sessions over all dates that
        // match the other filters.
        var countQuery = query.GroupBy(a => a.SessionId);


        if (timezone != 0)
        {

            // Same bound adjustment as in GetPaginationData, using the same probing queries.
            fromDate = fromDate.ConvertTo_StartDateWithTimezoneToUtc(timezone);
            boolResult = query.FirstOrDefault(a => a.CreatedAt >= fromDate) == null ? false : true;
            fromDate = boolResult == false ? fromDate.AddHours(-timezone) : fromDate;

            toDate = toDate.ConvertTo_EndDateWithTimezoneToUtc(timezone);
            boolResult = query.FirstOrDefault(a => a.CreatedAt <= toDate) == null ? false : true;
            toDate = boolResult == false ? toDate.AddHours(-timezone) : toDate;

        }

        query = query.Where(a => a.CreatedAt >= fromDate && a.CreatedAt <= toDate);

        query = query.OrderByDescending(a => a.CreatedAt);

        int count = 0;

        count = await countQuery.CountAsync();

        // Grouping and paging run in memory, over every matching row.
        var queryList = query.ToList();

        // The rows are ordered newest first, so each group's first element is the session's latest
        // event. Id is set to the session id.
        var logList = queryList.GroupBy(a => a.SessionId, (key, g) => new t_Events
        {
            Id = key,
            Session = g.FirstOrDefault().Session,
            SessionId = g.FirstOrDefault().SessionId,
            SourceAddress = g.FirstOrDefault().SourceAddress,
            TargetAddress = g.FirstOrDefault().TargetAddress,
            CreatedAt = g.FirstOrDefault().CreatedAt,
            ActivityTypeScope = g.FirstOrDefault().ActivityTypeScope,

        });

        // Pages are taken over sessions, not events.
        if (pagination)
            logList = logList.Skip(pItem.PaginationRequest.PageSize * pItem.PaginationRequest.PageIndex).Take(pItem.PaginationRequest.PageSize);

        MultiSessionResponseDto result = new MultiSessionResponseDto();
        result.EventDtoSessionsList = _mapper.Map<List<EventDtoSession>>(logList);
        result.Total = count;
        result.TotalPage = (int)Math.Ceiling((double)count / (double)pItem.PaginationRequest.PageSize);

        return new ResultItem(true, data: result);

    }

    /// <summary>
    /// The user's timeline, with a paged event list and a per-session span list. The casts on
    /// FromDate and ToDate throw when either is null.
    /// </summary>
    public async Task<ResultItem> GetUserAllEventPaginationData(PaginationItem<EventsSearchDto> pi)
    {
        var userObjectSid = pi.Item.UserSid;
        var fromDate = (DateTime)pi.Item.FromDate;
        var toDate = (DateTime)pi.Item.ToDate;

        MultiSessionResponseDto result = new MultiSessionResponseDto();

        #region Regular
        var query = sessionLimit20.t_Events.AsNoTracking().Include("ActivityTypeScope").Include("Session").Include("Session.Computer").Include("Session.User")
                    .Include("Session.User.Domain").Where(p => p.Session.User.ObjectSid == userObjectSid).AsQueryable();

        // Started before the date filter, so Total counts all of the user's events whatever the
        // range.
        var queryListCount = query.CountAsync();

        query = query.Where(a => a.CreatedAt >= fromDate && a.CreatedAt <= toDate);

        query = query.OrderByDescending(p => p.CreatedAt);



        query = query.Skip(pi.PaginationRequest.PageSize * pi.PaginationRequest.PageIndex).Take(pi.PaginationRequest.PageSize);

        var eventList = query.ToList();

        result.TimelineEventDtoList = _mapper.Map<List<t_EventsDto>>(eventList);

        result.Total = await queryListCount;
        result.TotalPage = (int)Math.Ceiling((double)result.Total / (double)pi.PaginationRequest.PageSize);
        #endregion

        #region Ascending
        // Loads all of the user's events with no date filter or ordering. Line 322 replaces the
        // paged TimelineEventDtoList with the full list.
        var queryAsc = sessionLimit20.t_Events.AsNoTracking().Include("ActivityTypeScope").Include("Session").Include("Session.Computer").Include("Session.User")
                    .Include("Session.User.Domain").Where(p => p.Session.User.ObjectSid == userObjectSid).AsQueryable();

        var queryListAsc = queryAsc.ToList();
        MultiSessionResponseDto resultAsc = new MultiSessionResponseDto();
        result.TimelineEventDtoList = _mapper.Map<List<t_EventsDto>>(queryListAsc);

        List<TimelineEventDtoSession> tSL = new List<TimelineEventDtoSession>();
        foreach (var ev in queryListAsc)
        {
            TimelineEventDtoSession tS = _mapper.Map<TimelineEventDtoSession>(ev.Session);
            tS.StartTi = ev.CreatedAt;
            // EndTi is Timeout when the session timed out. Otherwise it is LogonTime, or CreatedAt
            // when LogonTime is null. A null IsTimedOut gives null.
            if (tS.IsTimedOut != null && (bool)tS.IsTimedOut != false)
                tS.EndTi = tS.Timeout;
            else if (tS.IsTimedOut != null && (bool)tS.IsTimedOut == false && tS.LogonTime != null)
                tS.EndTi = tS.LogonTime;
            else if (tS.IsTimedOut != null && (bool)tS.IsTimedOut == false && tS.LogonTime == null)
                tS.EndTi = tS.CreatedAt;
            else
                tS.EndTi = null;

            // Entries are matched against the event's Id.
            var ses = resultAsc.TimelineSessonDtoList.Where(p => p.SessionId == ev.Id);
            if (resultAsc.TimelineSessonDtoList.Count() == 0 || ses.FirstOrDefault() == null)
            {
                tSL.Add(tS);
                resultAsc.TimelineSessonDtoList = tSL;
            }
            else
            {
                // An existing entry gets this event's time as its end and moves to the end of the
                // list. result receives the list only in this branch.
                var se = ses.First(); ;
                se.EndTi = ev.CreatedAt;
                resultAsc.TimelineSessonDtoList.RemoveAll(p => p.SessionId == ev.Id);
                resultAsc.TimelineSessonDtoList.Add(se);
                result.TimelineSessonDtoList = resultAsc.TimelineSessonDtoList;
            }
        }
        #endregion

        return new ResultItem(true, data: result);
    }
}
