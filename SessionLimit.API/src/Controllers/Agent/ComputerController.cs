/*
 * Receives agent heartbeats. Each posted shell request is verified into a HeartBeatRequestDto,
 * stamped with the value of the base class's GetIp for the current HttpContext, and handed to the
 * computers service's SendHeartBeatCache. When VerboseLog is on, the request and the result are
 * both serialized and stored through the temp requests service. The result's IsOk flag then
 * chooses between a 200 and a 400 reply, and both carry the result.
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
    public class ComputerController : ApiControllerBase
    {
        private readonly IComputersService _computersServices;

        private readonly ITempRequestsService _tempRequestsService;
        private readonly LogValueItem _log;

        public ComputerController(IConfiguration config, IComputersService computersServices, ITempRequestsService tempRequestsService, IServiceProvider serviceProvider) : base(config)
        {
            _computersServices = computersServices;
            _tempRequestsService = tempRequestsService;
            // IOptions<T> yields the value bound when it is first resolved, so a later change to
            // VerboseLog in configuration is not seen through this field while the app runs.
            _log = serviceProvider.GetRequiredService<IOptions<LogValueItem>>().Value;
        }

        [HttpPost("SendHeartBeat")]
        public async Task<ActionResult> SendHeartBeat(ShellRequestDto shellDto)
        {
            var verificationResult = Singleton<RequestVerificationHelper<HeartBeatRequestDto>>.Instance.VerifyRequest(shellDto);
            if (!verificationResult.IsValid || verificationResult.Data is null)
            {
                return BadRequest(new Model.Items.ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }

            // Any IPAddress value in the posted payload is overwritten with the server-side value
            // before the service sees it.
            verificationResult.Data.IPAddress = GetIp(HttpContext);
            var result = await _computersServices.SendHeartBeatCache(verificationResult.Data);
            if (_log.VerboseLog)
            {
                await _tempRequestsService.Add(verificationResult.Data.Serialize(), result.Serialize(), MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            return result.IsOk ? Ok(result) : BadRequest(result);
        }
    }
}
