/*
 * Thin portal layer over three services. Every endpoint forwards its argument unchanged to
 * IDashboardService, IComputersService or IActionsService, then maps the ResultItem's IsOk to 200
 * or 400, with that ResultItem as the body in both cases. Reads go to the dashboard and computers
 * services, and agent removal goes to the computers service. Every command aimed at a machine
 * (logoff, restart, shutdown, message, agent restart, ping) goes to the actions service. The two
 * GUIDs in SLAuthorize are the ObjectGUIDs that DatabaseInitializer seeds for the Viewer and Admin
 * roles.
 */
using Microsoft.AspNetCore.Mvc;
using SessionLimit.API.Attributes;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Actions;
using SessionLimit.Model.DTOs.Web.Dashboard;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.API.Controllers.Web
{
    /// <summary>
    /// Portal endpoints for agent computers: the agent grid and details, and the commands sent to
    /// the computers. Same permissions as the dashboard.
    /// </summary>
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    [SLAuthorize(Permission = ["7EEF857B-8CEB-44F1-A591-04BE617773DE",
                               "FCCFAA53-AA6C-4174-9013-0B4617953246"
    ])]
    public class ComputerController : ControllerBase
    {
        private readonly IActionsService _actionsService;
        private readonly IComputersService _computersService;
        private readonly IDashboardService _dashboardService;

        /// <summary>
        /// All three services come from the scoped registrations that Program makes by reflection.
        /// </summary>
        public ComputerController(IActionsService actionsService, IComputersService computersService, IDashboardService dashboardService)
        {
            _actionsService = actionsService;
            _computersService = computersService;
            _dashboardService = dashboardService;
        }

        /// <summary>
        /// POST because the paging and search object is a complex type, which ApiController binds
        /// from the JSON body.
        /// </summary>
        [HttpPost("GetAgentDashboardPaginationData")]
        public async Task<ActionResult> GetAgentDashboardPaginationData(PaginationItem<AgentDashboardSearchDto> pItem)
        {
            var r = await _dashboardService.GetAgentDashboardPaginationData(pItem);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        /// <summary>
        /// computerId binds from the query string, because ApiController infers simple types from
        /// the route or query.
        /// </summary>
        [HttpGet("GetAgentDetail")]
        public async Task<ActionResult> GetAgentDetail(long computerId)
        {
            var r = await _computersService.GetAgentDetail(computerId);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        [HttpGet("GetComputerOpenSessions")]
        public async Task<ActionResult> GetComputerOpenSessions(long computerId)
        {
            var r = await _computersService.GetComputerOpenSessions(computerId);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        /// <summary>
        /// The id list is read from the JSON body and handed over whole; an empty list still
        /// reaches the service.
        /// </summary>
        [HttpPost("SoftDeleteAgents")]
        public async Task<ActionResult> SoftDeleteAgents(List<long> computerIdList)
        {
            var r = await _computersService.SoftDeleteAgents(computerIdList);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        /// <summary>
        /// One call covers the sessions of every listed computer; the service decides how the list
        /// is processed.
        /// </summary>
        [HttpPost("SendLogoffToComputerSessions")]
        public async Task<ActionResult> SendLogoffToComputerSessions(List<long> computerIdList)
        {
            var r = await _actionsService.SendLogoffToComputerSessions(computerIdList);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        /// <summary>
        /// Restart, shutdown and agent restart each take their own request DTO, which is forwarded
        /// without being checked here.
        /// </summary>
        [HttpPost("SendRestartToComputer")]
        public async Task<ActionResult> SendRestartToComputer(ComputerRestartRequestDto pComputerRestartRequestDto)
        {
            var r = await _actionsService.SendRestartToComputer(pComputerRestartRequestDto);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        [HttpPost("SendShutDownToComputer")]
        public async Task<ActionResult> SendShutDownToComputer(ComputerShutDownRequestDto pComputerShutDownRequestDto)
        {
            var r = await _actionsService.SendShutDownToComputer(pComputerShutDownRequestDto);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        [HttpPost("SendMessageToComputerSessions")]
        public async Task<ActionResult> SendMessageToComputerSessions(SendMessageToComputerDto sendMessageToComputer)
        {
            var r = await _actionsService.SendMessageToComputerSessions(sendMessageToComputer);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        [HttpPost("SendRestartAgentToComputer")]
        public async Task<ActionResult> SendRestartAgentToComputer(ComputerAgentRequestDto pComputerAgentRequestDto)
        {
            var r = await _actionsService.SendRestartAgentToComputer(pComputerAgentRequestDto);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        /// <summary>
        /// Although this is a POST, the single long binds from the query string, not the body,
        /// under ApiController's inference rules.
        /// </summary>
        [HttpPost("SendPingToComputer")]
        public async Task<ActionResult> SendPingToComputer(long computerId)
        {
            var r = await _actionsService.SendPingToComputer(computerId);

            return r.IsOk ? Ok(r) : BadRequest(r);
        }
    }
}
