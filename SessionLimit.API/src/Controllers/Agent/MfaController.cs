/*
 * Handles two agent MFA calls, and both follow the same path. Each verifies the shell request into
 * its typed DTO, passes it to a service, optionally records the request and the result, and then
 * answers 200 or 400 from the result's IsOk flag. UserMfaSelected goes to the MFA maps service
 * unchanged. OtpPost first stamps the IP from the base class's GetIp and then goes to the MFA
 * validations service. The log settings are read when the controller is built and decide whether
 * the extra write to the temp requests service happens.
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
    public class MfaController : ApiControllerBase
    {
        private readonly IMfaValidationsService _mfaValidationsService;
        private readonly IMfaMapsService _mfaMapsService;
        private readonly ITempRequestsService _tempRequestsService;
        private readonly LogValueItem _log;

        public MfaController(IConfiguration config, IMfaValidationsService mfaValidationsService, ITempRequestsService tempRequestsService, IServiceProvider serviceProvider, IMfaMapsService mfaMapsService) : base(config)
        {
            _mfaValidationsService = mfaValidationsService;
            _tempRequestsService = tempRequestsService;
            _mfaMapsService = mfaMapsService;
            _log = serviceProvider.GetRequiredService<IOptions<LogValueItem>>().Value;
        }

        [HttpPost("UserMfaSelected")]
        public async Task<ActionResult> UserMfaSelected(ShellRequestDto shellDto)
        {
            // A failed check returns 400 without calling either service and without writing a
            // verbose log entry.
            var verificationResult = Singleton<RequestVerificationHelper<UserMfaSelectedRequestDto>>.Instance.VerifyRequest(shellDto);
            if (!verificationResult.IsValid || verificationResult.Data is null)
            {
                return BadRequest(new Model.Items.ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            var result = await _mfaMapsService.UserMfaSelected(verificationResult.Data);
            if (_log.VerboseLog)
            {
                // The stored entry holds the serialized DTO, the serialized result and the
                // DeclaringType name of the running method. The write is awaited, so its time adds
                // to the response time.
                await _tempRequestsService.Add(verificationResult.Data.Serialize(), result.Serialize(), MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            return result.IsOk ? Ok(result) : BadRequest(result);
        }

        [HttpPost("OtpPost")]
        public async Task<ActionResult> OtpPost(ShellRequestDto shellDto)
        {
            var verificationResult = Singleton<RequestVerificationHelper<OtpRequestDto>>.Instance.VerifyRequest(shellDto);
            if (!verificationResult.IsValid || verificationResult.Data is null)
            {
                return BadRequest(new Model.Items.ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            // Unlike UserMfaSelected, the OTP payload gets the server-side IP, which replaces any
            // IpAddress the agent posted.
            verificationResult.Data.IpAddress = GetIp(HttpContext);
            var result = await _mfaValidationsService.OtpPost(verificationResult.Data);
            if (_log.VerboseLog)
            {
                await _tempRequestsService.Add(verificationResult.Data.Serialize(), result.Serialize(), MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            return result.IsOk ? Ok(result) : BadRequest(result);
        }
    }
}
