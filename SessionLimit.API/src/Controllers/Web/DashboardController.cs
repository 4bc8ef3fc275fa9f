/*
 * Serves the web dashboard's data to callers holding either of two permissions. One GET action
 * builds a single DashboardCartDto from four services. It starts from the session service's object
 * and then sets agent, user and AD object counts on it. A failed or empty lookup leaves defaults
 * or zeros instead of failing the request. Three POST actions pass their input to the events
 * service's GetUsersLastEventList with different flags and timezone, and return its result as 200
 * or 400.
 */
using SessionLimit.API.Attributes;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Items;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Threading.Tasks;

namespace SessionLimit.API.Controllers.Web
{
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    [SLAuthorize(Permission = ["7EEF857B-8CEB-44F1-A591-04BE617773DE",
                               "FCCFAA53-AA6C-4174-9013-0B4617953246"
    ])]
    public class DashboardController : ControllerBase
    {
        private readonly ISessionService _sessionService;
        private readonly IComputersService _computersService;
        private readonly IPolicyUserMapsService _policiesUserMapsService;
        private readonly IEventsService _eventsService;
        private readonly IUsersService _userService;
        private readonly IADObjectsService _adObjectService;

        public DashboardController(ISessionService sessionService, IComputersService computersService, IPolicyUserMapsService policiesUserMapsService, IEventsService eventsService, IUsersService userService, IADObjectsService adObjectService)
        {
            _sessionService = sessionService;
            _computersService = computersService;
            _policiesUserMapsService = policiesUserMapsService;
            _eventsService = eventsService;
            _userService = userService;
            _adObjectService = adObjectService;
        }


        [HttpGet("GetTotalSessionsInfo")]
        public async Task<ActionResult> GetTotalSessionsInfo()
        {
            // A fresh object gives the later counts a target even when the session lookup fails or
            // returns no data.
            DashboardCartDto data = new DashboardCartDto();
            var totalSessionInfoResult = await _sessionService.GetTotalSessionsInfo();
            if (totalSessionInfoResult.IsOk && totalSessionInfoResult.Data != null)
            {
                // This replaces the whole object, so it must run before the agent, user and AD
                // counts are set, or they would be lost.
                data = (DashboardCartDto)totalSessionInfoResult.Data;
            }

            var totalAgentInfoResult = await _computersService.GetTotalAgentsInfo();
            if (totalAgentInfoResult.IsOk && totalAgentInfoResult.Data != null)
            {
                var oTotalAgentDto = (AgentDashboardCartDto)totalAgentInfoResult.Data;
                // Only the two agent counts are copied from the agent DTO; its other members are
                // ignored.
                data.OnlineAgentCount = oTotalAgentDto.OnlineAgent;
                data.OfflineAgentCount = oTotalAgentDto.OfflineAgent;
            }

            var oUserValue = await _userService.ProtectedAndUnprotectedUserCount();

            // A null result, a result with IsOk false or one without data all give zero counts
            // instead of an error.
            if (oUserValue is null || oUserValue is not null && !oUserValue.IsOk || oUserValue.Data is null)
            {
                data.ProtectedUserCount = 0;
                data.UnprotectedUserCount = 0;
            }
            else
            {
                // Tuple element names exist only at compile time, so the unboxing depends on
                // position. The first int must be the protected count and the second the
                // unprotected count. Data must hold exactly a two-int tuple, or the cast throws.
                var userCounts = ((int ProtectedUsers, int UnProtectedUsers))oUserValue.Data;
                data.ProtectedUserCount = userCounts.ProtectedUsers;
                data.UnprotectedUserCount = userCounts.UnProtectedUsers;
            }

            var oADObjectValue = await _adObjectService.ProtectedAndUnprotectedADCount();
            // Uses the same null, not-ok or no-data rule as the user counts and falls back to zero
            // group and OU counts.
            if (oADObjectValue is null || oADObjectValue is not null && !oADObjectValue.IsOk || oADObjectValue.Data is null)
            {
                data.ProtectedGroupCount = 0;
                data.ProtectedOUCount = 0;
            }
            else
            {
                // Position decides meaning here too: the first int is the protected group count
                // and the second the protected OU count.
                var adCounts = ((int ProtectedADGroup, int ProtectedADOU))oADObjectValue.Data;
                data.ProtectedGroupCount = adCounts.ProtectedADGroup;
                data.ProtectedOUCount = adCounts.ProtectedADOU;
            }

            ResultItem pResult = new ResultItem(true, data, "", HttpStatusCode.OK, "");

            if (!pResult.IsOk)
                return BadRequest(pResult);
            else
                return Ok(pResult);
        }

        [HttpPost("GetPaginationData")]
        public async Task<ActionResult> GetPaginationData(PaginationItem<DasboardSessionDto> pItem)
        {
            // Passes true and false for the two flags and 0 as the timezone. The export actions
            // below differ only in these arguments.
            ResultItem pResult = await _eventsService.GetUsersLastEventList(pItem, true, false, 0);
            if (!pResult.IsOk)
                return BadRequest(pResult);
            else
                return Ok(pResult);
        }

        [HttpPost("GetPaginationDataExcelExport")]
        public async Task<ActionResult> GetPaginationDataExcelExport(ExportExcelItem<DasboardSessionDto> pItem)
        {
            // Same flags as the paged list except the second is true, with the caller's timezone
            // taken from the export item.
            ResultItem pResult = await _eventsService.GetUsersLastEventList(pItem.tableSearchItem, true, true, pItem.Timezone);
            if (!pResult.IsOk)
                return BadRequest(pResult);
            else
                return Ok(pResult);
        }

        [HttpPost("GetAllDataExcelExport")]
        public async Task<ActionResult> GetAllDataExcelExport(ExportExcelItem<DasboardSessionDto> pItem)
        {
            // Differs from the paged export only in the first flag, which is false here.
            ResultItem pResult = await _eventsService.GetUsersLastEventList(pItem.tableSearchItem, false, true, pItem.Timezone);
            if (!pResult.IsOk)
                return BadRequest(pResult);
            else
                return Ok(pResult);
        }
    }
}
