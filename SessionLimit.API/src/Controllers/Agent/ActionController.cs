/*
 * Marks an agent action as completed. The posted shell request is unwrapped and checked into a
 * MessageCompletedDto. Only its ActionId goes on to the actions service, together with the
 * Completed status. The service result decides between a 200 and a 400 response, and both carry
 * that result.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Agent.Request;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Web.Common.Helpers;
using System.Net;

namespace SessionLimit.API.Controllers.Agent
{
    [Route("api/seslim/[controller]")]
    [ApiController]
    public class ActionController : ApiControllerBase
    {
        private readonly IActionsService _actionsService;

        public ActionController(IConfiguration config, IActionsService actionsService) : base(config)
        {
            _actionsService = actionsService;
        }

        [HttpPost("MessageCompleted")]
        public async Task<ActionResult> MessageCompleted(ShellRequestDto shellDto)
        {
            // VerifyRequest returns both a validity flag and the typed payload, and a null payload
            // is rejected even when the flag is set.
            var verificationResult = Singleton<RequestVerificationHelper<MessageCompletedDto>>.Instance.VerifyRequest(shellDto);
            if (!verificationResult.IsValid || verificationResult.Data is null)
            {
                return BadRequest(new Model.Items.ResultItem(false, null, "", HttpStatusCode.OK, ""));
            }
            var result = await _actionsService.ActionStatusSet(verificationResult.Data.ActionId, (long)ActionStatusEnum.Completed);

            return result.IsOk ? Ok(result) : BadRequest(result);
        }
    }
}
