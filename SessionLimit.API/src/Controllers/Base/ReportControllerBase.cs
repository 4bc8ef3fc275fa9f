/*
 * Provides two GET endpoints that echo details of the current request back to the caller: the
 * client's remote IP address and the raw Authorization header value.
 */
using Microsoft.AspNetCore.Mvc;
using SessionLimit.Web.Common.Extensions;

namespace SessionLimit.API.Controllers.Base
{
    [Route("api/[controller]")]
    [ApiController]
    public class ReportControllerBase : Controller
    {
        [HttpGet("GetIp")]
        public string GetIp()
        {
            var remoteIp = Convert.ToString(this.Request.HttpContext.Connection.RemoteIpAddress);

            if (remoteIp.IsNullOrEmpty())
                remoteIp = string.Empty;

            return remoteIp;
        }

        [HttpGet("GetCurrentUser")]
        public string GetCurrentUser()
        {
            // Gives an empty string when the header is absent.
            return HttpContext.Request.Headers["Authorization"].ToString();
        }
    }
}
