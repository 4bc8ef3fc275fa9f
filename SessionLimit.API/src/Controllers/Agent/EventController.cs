/*
 * Receives session events from agents. Each action first verifies the ShellRequestDto through
 * RequestVerificationHelper, which unpacks its data as one SessionPolicyDto or as a list of them.
 * A request is rejected when verification fails or yields no data. Otherwise the caller's IP from
 * GetIp is passed along and the data goes to IEventsService. When VerboseLog is on, the verified
 * input and the service result are stored as serialized text through ITempRequestsService, tagged
 * with the declaring type's name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Net;
using System.Reflection;

namespace SessionLimit.API.Controllers.Agent
{
    [Route("api/seslim/[controller]")]
    [ApiController]
    public class EventController : ApiControllerBase
    {
        private readonly IEventsService _eventsService;
        private readonly ITempRequestsService _tempRequestsService;
        private readonly LogValueItem _log;

        public EventController(IConfiguration config, IEventsService eventsService, IServiceProvider serviceProvider, ITempRequestsService tempRequestsService) : base(config)
        {
            _eventsService = eventsService;
            _tempRequestsService = tempRequestsService;
            // LogValueItem is bound from the LogValue configuration section in Program; its value
            // is read once, when the controller is constructed.
            _log = serviceProvider.GetRequiredService<IOptions<LogValueItem>>().Value;
        }

        /// <summary>
        /// Records a session event (logon, logoff, lock, unlock ...) sent by the agent.
        /// </summary>
        [HttpPost("EventAdd")]
        public async Task<ActionResult> EventAdd(ShellRequestDto shellDto)
        {
            // The type argument picks the shape the payload is unpacked into: one event here, a
            // list in OfflineEventAdd.
            var verificationResult = Singleton<RequestVerificationHelper<SessionPolicyDto>>.Instance.VerifyRequest(shellDto);
            if (!verificationResult.IsValid || verificationResult.Data is null)
            {
                // A failed or empty verification ends here with a 400 response, and the events
                // service is never called.
                return BadRequest(new Model.Items.ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            // As in SessionCheck, the IP comes from the connection.
            verificationResult.Data.IpAddress = GetIp(HttpContext);
            // The service gets the data with IpAddress already overwritten, so any address the
            // agent sent is replaced.
            var result = await _eventsService.EventAdd(verificationResult.Data);
            if (_log.VerboseLog)
            {
                // Runs after the event is stored, so the logged result is the one that is
                // returned.
                await _tempRequestsService.Add(verificationResult.Data.Serialize(), result.Serialize(), MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            // The service's IsOk picks 200 or 400, and the same ResultItem is the body either way.
            return result.IsOk ? Ok(result) : BadRequest(result);
        }

        /// <summary>
        /// Records the events the agent collected while it could not reach the server.
        /// </summary>
        [HttpPost("OfflineEventAdd")]
        public async Task<ActionResult> OfflineEventAdd(ShellRequestDto shellDto)
        {
            var verificationResult = Singleton<RequestVerificationHelper<List<SessionPolicyDto>>>.Instance.VerifyRequest(shellDto);
            if (!verificationResult.IsValid || verificationResult.Data is null)
            {
                return BadRequest(new Model.Items.ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            // Unlike EventAdd, the IP is passed to the service as a separate argument instead of
            // being set on each item.
            var result = await _eventsService.OfflineEventAdd(verificationResult.Data, GetIp(HttpContext));
            if (_log.VerboseLog)
            {
                await _tempRequestsService.Add(verificationResult.Data.Serialize(), result.Serialize(), MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            return result.IsOk ? Ok(result) : BadRequest(result);
        }
    }
}
