/*
 * Serves event and session queries under api/seslim/web/Event by delegating to IEventsService and
 * ISessionService. Each action awaits one service call and maps its IsOk flag to 200 or 400,
 * returning the result object in both cases. The list and Excel export routes share
 * IEventsService.GetPaginationData and differ only in the arguments they pass. The class derives
 * directly from ControllerBase, so it takes no configuration and has no GetIp helper.
 */
#region

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SessionLimit.API.Attributes;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Event;
using SessionLimit.Model.DTOs.Web.Session;
using SessionLimit.Web.Common.Items;

#endregion

namespace SessionLimit.API.Controllers.Web;

[Route("api/seslim/web/[controller]")]
[ApiController]
public class EventController : ControllerBase
{
    private readonly IEventsService _eventsService;
    private readonly ISessionService _sessionService;

    public EventController(IEventsService eventsService, ISessionService sessionService)
    {
        _eventsService = eventsService;
        _sessionService = sessionService;
    }

    //User Permissions: Events Page View
    [HttpPost]
    [Route("GetPaginationData")]
    [SLAuthorize(Permission = new[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "7EEF857B-8CEB-44F1-A591-04BE617773DE" })]
    public async Task<ActionResult> GetPaginationData(PaginationItem<EventsSearchDto> pi)
    {
        // Passes true and 0 as the second and third arguments. GetPaginationDataExcelExport calls
        // the same method with false and the request's Timezone instead.
        var r = await _eventsService.GetPaginationData(pi, true, 0);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Events Page View
    [HttpPost]
    [Route("GetOpenSessionPaginationData")]
    [SLAuthorize(Permission = new[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "7EEF857B-8CEB-44F1-A591-04BE617773DE" })]
    public async Task<ActionResult> GetOpenSessionPaginationData(PaginationItem<SessionsSearchDto> pi, long pUserId)
    {
        // pi is bound from the JSON body, while pUserId, a simple type, comes from the query
        // string. The trailing 0 is the same fixed value the event list passes.
        var r = await _sessionService.GetPaginationData(pi, true, pUserId, 0);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Events Page View
    [HttpGet]
    [Route("GetUserLast20Event")]
    [SLAuthorize(Permission = new[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "7EEF857B-8CEB-44F1-A591-04BE617773DE" })]
    public async Task<ActionResult> GetUserLast20Event(long id)
    {
        // No count is passed, so how many events come back is decided entirely inside
        // GetUserLast20Event.
        var r = await _eventsService.GetUserLast20Event(id);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Events Page View
    [HttpGet]
    [Route("GetComputerLast20Event")]
    [SLAuthorize(Permission = new[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "7EEF857B-8CEB-44F1-A591-04BE617773DE" })]
    public async Task<ActionResult> GetComputerLast20Event(long id)
    {
        var r = await _eventsService.GetComputerLast20Event(id);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Events Page View
    [HttpPost]
    [Route("GetPaginationDataExcelExport")]
    [SLAuthorize(Permission = new[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "7EEF857B-8CEB-44F1-A591-04BE617773DE" })]
    public async Task<ActionResult> GetPaginationDataExcelExport(ExportExcelItem<EventsSearchDto> pItem)
    {
        // Unwraps tableSearchItem from the export wrapper, so the search criteria match the
        // paginated list. Timezone replaces the 0 used there.
        var r = await _eventsService.GetPaginationData(pItem.tableSearchItem, false, pItem.Timezone);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Events Page View
    [HttpPost]
    [Route("GetPaginationDataSendReportEmail")]
    [SLAuthorize(Permission = new[] { "9D8F8215-6792-4326-B478-ADAE0625D786", "7EEF857B-8CEB-44F1-A591-04BE617773DE" })]
    public async Task<ActionResult> GetPaginationDataSendReportEmail(
        SendReportEmailItem<EventsSearchDto> sendReport)
    {
        // The whole SendReportEmailItem is forwarded unchanged; building and sending the report is
        // left to SendEmailAttachment.
        var r = await _eventsService.SendEmailAttachment(sendReport);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions View
    [HttpPost]
    [SLAuthorize]
    [Route("GetUserAllEventPaginationData")]
    public async Task<ActionResult> GetUserAllEventPaginationData(PaginationItem<EventsSearchDto> pi)
    {
        // SLAuthorize is applied here with no Permission list, unlike every other action in this
        // controller.
        var r = await _eventsService.GetUserAllEventPaginationData(pi);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }
}
