using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using SessionLimit.Data.Repository.DataAccess.EntityFramework;
using SessionLimit.Data.Repository.Interfaces;
using SessionLimit.Model.DTOs.Agent.Response;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.DTOs.Web.Event;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using Newtonsoft.Json.Linq;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Repository.Repository.EntityFramework;

public partial class EventsRepository : EntityFrameworkRepositoryBase<t_Events, SessionLimit20Arge>, IEventsRepository
{
    private readonly SessionLimit20Arge sessionLimit20;
    private readonly IMapper _mapper;

    public EventsRepository(SessionLimit20Arge dbContext, IMapper mapper) : base(dbContext)
    {
        sessionLimit20 = dbContext;
        _mapper = mapper;
    }
    /// <summary>
    /// Filters events that have a session by the global search text and the UserId and ComputerId
    /// column filters, newest first. TotalRowCount counts every match; only the page is loaded.
    /// </summary>
    public async Task<ResultItem> GetPaginationData(PaginationItem<EventsSearchDto> pItem, bool pagination, int? timezone)
    {
        var oVal = pItem.GlobalSearch ?? "";
        IQueryable<t_Events> query = null;
        query = sessionLimit20.t_Events.AsQueryable().AsNoTracking().Include("DomainControllers").Include("ActivityTypeScope").Include("Session").Include("Session.User").Include("Session.Computer").Include("Session.User.Domain").Where(a => a.Session != null);
        if (oVal.ToLower().Trim() != "")
            query = query.Where(x => (x.DomainControllers != null && x.DomainControllers.Name.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.User.SamAccountName.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.User.Domain.FQDN.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.Computer.Name.ToLower().Contains(oVal.ToLower())) ||
                (x.Session.Computer.IpAddress.ToLower().Contains(oVal.ToLower())) ||
                (x.ActivityTypeScope.ScopeName.ToLower().Contains(oVal.ToLower()))
                );

        query = FilterByIds(query, pItem.Filters);
        query = query.OrderByDescending(x => x.CreatedAt);
        // Counts before Skip/Take so TotalRowCount is the full number of matches, not the page
        // size.
        pItem.TotalRowCount = await query.CountAsync();

        // CurPage is 1-based.
        if (pagination)
            query = query.Skip((pItem.CurPage - 1) * pItem.PageSize).Take(pItem.PageSize);

        var eventList = await query.ToListAsync();

        // Event times are stored in UTC and shown shifted by timezone hours.
        pItem.Rows = eventList.Select(sr => new EventsSearchDto
        {
            UserId = sr.Session.UserId,
            ComputerId = sr.Session.ComputerId,
            SamAccountName = sr.Session.User.SamAccountName,
            DomainName = sr.Session.User.Domain.FQDN,
            ComputerName = sr.Session.Computer.Name,
            IpAddress = sr.Session.Computer.IpAddress,
            DomainController = sr.DomainControllers?.Name,
            EventDate = sr.CreatedAt.AddHours(timezone ?? 0),
            LastLogonTime = sr.Session.UserLogonTime.AddHours(timezone ?? 0),
            ActivityTypeScopeName = sr.ActivityTypeScope.ScopeName,
            IsRemote = sr.IsRemote
        }).ToList();

        return new ResultItem(true, data: pItem);
    }

    /// <summary>
    /// Applies the UserId and ComputerId column filters; each value is the grid's JSON object
    /// with a "value" field, and an empty value is skipped.
    /// </summary>
    private static IQueryable<t_Events> FilterByIds(IQueryable<t_Events> query, Dictionary<string, object> filters)
    {
        foreach (var item in filters ?? new Dictionary<string, object>())
        {
            dynamic filterValue = JObject.Parse(Convert.ToString(item.Value));
            string rawValue = filterValue.value;
            if (rawValue.IsNullOrEmpty()) continue;

            switch (item.Key.ToFirstCharUpper())
            {
                case "UserId":
                    var userId = Convert.ToInt64(rawValue);
                    query = query.Where(a => a.Session.UserId == userId);
                    break;
                case "ComputerId":
                    var computerId = Convert.ToInt64(rawValue);
                    query = query.Where(a => a.Session.ComputerId == computerId);
                    break;
            }
        }

        return query;
    }
    public async Task<ResultItem> GetSessionLastEvent(long pSessionId)
    {
        ResultItem result = new ResultItem(false);
        // Latest event of the session. With no match, IsOk stays false and Data is null.
        var query = sessionLimit20.t_Events.AsNoTracking().OrderByDescending(a => a.CreatedAt).FirstOrDefault(a => a.SessionId == pSessionId);

        if (query == null || query.Id <= 0)
        {
            result.Message = "GetSessionLastEvent Error";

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
    /// One row per open session with its newest event, as built by GetSessions over vw_Dashboard.
    /// </summary>
    public async Task<ResultItem> GetUsersLastEventList(PaginationItem<DasboardSessionDto> pItem, bool pagination, int timezone)
    {
        return await GetSessions(timezone, pagination, pItem);
    }

    /// <summary>
    /// The user's timeline: the page of the user's events (filtered as in GetPaginationData, the
    /// user by the UserId column filter) and one span per session.
    /// </summary>
    public async Task<ResultItem> GetUserAllEventPaginationData(PaginationItem<EventsSearchDto> pi)
    {
        #region Regular
        await GetPaginationData(pi, true, 0);
        #endregion

        #region Ascending
        // All of the user's events, oldest first.
        var queryListAsc = FilterByIds(sessionLimit20.t_Events.AsNoTracking().Include("Session"), pi.Filters)
                    .OrderBy(p => p.CreatedAt).ToList();

        List<TimelineEventDtoSession> tSL = new List<TimelineEventDtoSession>();
        foreach (var ev in queryListAsc)
        {
            // A session's first event starts its span, which ends with the session; each later
            // event of the same session becomes the span's end and moves it to the end of the
            // list.
            var se = tSL.FirstOrDefault(p => p.SessionId == ev.SessionId);
            if (se == null)
            {
                tSL.Add(new TimelineEventDtoSession { SessionId = ev.SessionId, StartTi = ev.CreatedAt, EndTi = ev.Session.SessionEnd });
            }
            else
            {
                se.EndTi = ev.CreatedAt;
                tSL.Remove(se);
                tSL.Add(se);
            }
        }
        #endregion

        var result = new
        {
            TimelineEventDtoList = pi.Rows,
            TimelineSessonDtoList = tSL,
            Total = pi.TotalRowCount,
            TotalPage = (int)Math.Ceiling((double)pi.TotalRowCount / (double)pi.PageSize)
        };

        return new ResultItem(true, data: result);
    }

    /// <summary>
    /// One session's span on a user's timeline.
    /// </summary>
    public class TimelineEventDtoSession
    {
        public long SessionId { get; set; }
        public DateTime StartTi { get; set; }
        public DateTime? EndTi { get; set; }
    }
}
