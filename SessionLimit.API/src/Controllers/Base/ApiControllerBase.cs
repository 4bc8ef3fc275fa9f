using Microsoft.AspNetCore.Mvc;

namespace SessionLimit.API.Controllers.Base
{
    /// <summary>
    /// Base of the agent and portal API controllers: keeps the configuration and reads the caller's address.
    /// </summary>
    public abstract class ApiControllerBase : ControllerBase
    {
        protected readonly IConfiguration _configuration;

        protected ApiControllerBase(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The client's IP: the first X-Forwarded-For entry when a proxy set one, otherwise the
        /// connection's remote address (empty when none is known).
        /// </summary>
        protected string GetIp(HttpContext httpContext)
        {
            var forwardedFor = httpContext.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrEmpty(forwardedFor))
                return forwardedFor.Split(',')[0].Trim();

            return Convert.ToString(httpContext.Connection.RemoteIpAddress) ?? string.Empty;
        }
    }
}
