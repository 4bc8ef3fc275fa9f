/*
 * Serves the portal login page with three anonymous endpoints. GetCaptcha issues a challenge whose
 * key is encrypted before it leaves the server. GetDomains lists domains. ADLogin, guarded by the
 * Captcha attribute, hands the submitted credentials and the caller's IP to the users service.
 * Both service-backed actions return 200 or 400 depending on IsOk.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NugetPackageTelrilix.Captcha;
using SessionLimit.API.Attributes;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Authentication.Request;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using static NugetPackageTelrilix.Captcha.CaptchaBusiness;

namespace SessionLimit.API.Controllers.Web
{
    /// <summary>
    /// Portal login page endpoints: the captcha, the domain list and the directory login. All are
    /// open to anonymous callers.
    /// </summary>
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class LoginController : ApiControllerBase
    {
        private readonly IUsersService _usersService;
        private readonly IDomainService _domainService;

        public LoginController(IConfiguration config, IUsersService usersService, IDomainService domainService) : base(config)
        {
            _usersService = usersService;
            _domainService = domainService;
        }

        [HttpPost("ADLogin")]
        [Captcha]
        public async Task<ActionResult> ADLogin(UserADLoginDto pUserADLoginDto)
        {
            // The IP comes from the base class's GetIp, so the service receives the client address
            // alongside the login data.
            var r = await _usersService.ADLogin(pUserADLoginDto, GetIp(HttpContext));

            // Both outcomes return the same ResultItem body, so a client can read the failure
            // message from a 400.
            return r.IsOk ? Ok(r) : BadRequest(r);
        }

        [HttpGet("GetCaptcha")]
        public ActionResult GetCaptcha()
        {
            // The challenge is built with default CaptchaOptions.
            var captcha = new CaptchaBusiness().GenerateCaptcha(new CaptchaOptions());
            // CaptchaAttribute decrypts the key it gets back in the "ck" header before validating it.
            captcha.Key = captcha.Key.ToEncrypt(JwtSettingsConstants.Secret);

            // Wrapping the captcha in a successful ResultItem gives it the same shape as the other
            // endpoints' responses.
            return Ok(new ResultItem(true, captcha));
        }

        [HttpGet("GetDomains")]
        public async Task<ActionResult> GetDomains()
        {
            var r = await _domainService.GetDomains();

            return r.IsOk ? Ok(r) : BadRequest(r);
        }
    }
}
