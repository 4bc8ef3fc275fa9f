/*
 * Answers the agent's session check. The shell request is verified into a MultiLogonRequestDto,
 * given the value of the base class's GetIp, and passed to the session service's SessionCheck.
 * With VerboseLog on, the serialized request and result are stored through the temp requests
 * service. The result's IsOk flag then picks a 200 or 400 reply, and both carry that result.
 */
using Microsoft.AspNetCore.Cors;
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
    public class SessionController : ApiControllerBase
    {
        private readonly ISessionService _sessionService;
        private readonly ITempRequestsService _tempRequestsService;
        private readonly LogValueItem _log;

        public SessionController(IConfiguration config, ISessionService sessionService, IServiceProvider serviceProvider, ITempRequestsService tempRequestsService) : base(config)
        {
            _sessionService = sessionService;
            _tempRequestsService = tempRequestsService;
            _log = serviceProvider.GetRequiredService<IOptions<LogValueItem>>().Value;
        }

        [HttpPost("SessionCheck")]
        public async Task<ActionResult> SessionCheck(ShellRequestDto shellDto)
        {
            var verificationResult = Singleton<RequestVerificationHelper<MultiLogonRequestDto>>.Instance.VerifyRequest(shellDto);
            if (!verificationResult.IsValid || verificationResult.Data is null)
            {
                // Rejected or empty payloads get a 400 with a bare ResultItem, and the session
                // service is not called for them.
                return BadRequest(new Model.Items.ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            // The IP is written into the DTO before the call, so SessionCheck receives the
            // server-side value instead of any IpAddress the agent sent.
            verificationResult.Data.IpAddress = GetIp(HttpContext);
            var result = await _sessionService.SessionCheck(verificationResult.Data);
            if (_log.VerboseLog)
            {
                await _tempRequestsService.Add(verificationResult.Data.Serialize(), result.Serialize(), MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            // A failing result still reaches the agent in full, only under status 400.
            return result.IsOk ? Ok(result) : BadRequest(result);
        }
    }
}
