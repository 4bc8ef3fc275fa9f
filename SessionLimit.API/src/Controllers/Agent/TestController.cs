/*
 * Exposes GET api/seslim/Test/TestApi, which returns a ResultItem with IsOk true and no other
 * data.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using static NugetPackageTelrilix.Captcha.CaptchaBusiness;

namespace SessionLimit.API.Controllers.Agent
{
    [Route("api/seslim/[controller]")]
    [ApiController]
    public class TestController : ApiControllerBase
    {
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// Configuration goes to ApiControllerBase; the license service is stored through
        /// constructor injection.
        /// </summary>
        public TestController(IConfiguration config, ILicenseService licenseService) : base(config)
        {
            _licenseService = licenseService;
        }

        [HttpGet("TestApi")]
        public async Task<ActionResult> TestApi()
        {
            ResultItem result = new ResultItem() { IsOk = true };
            // Task.FromResult wraps the ready result, so the await completes at once.
            return await Task.FromResult(Ok(result));
        }
    }
}
