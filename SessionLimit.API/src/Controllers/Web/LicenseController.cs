/*
 * Handles licensing under api/seslim/web/License. Upload, login and info requests go to
 * ISettingsService, and the grooming check goes to ILicenseService. Most actions return 200 or 400
 * from the service result's IsOk. OnlineLicenseLogin and OnlineLicenseCheckGrooming always return
 * 200, so callers must inspect the payload. GetOfflineLicenseInfo and GetOnlineLicenseInfo use
 * SLAuthorize without a Permission list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SessionLimit.API.Attributes;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.Items;

namespace SessionLimit.API.Controllers.Web;

[Route("api/seslim/web/[controller]")]
[ApiController]
public class LicenseController : ControllerBase
{
    private readonly ISettingsService _settingsService;
    private readonly ILicenseService _licenseService;

    public LicenseController(ISettingsService settingsService, ILicenseService licenseService)
    {
        _settingsService = settingsService;
        _licenseService = licenseService;
    }

    //User Permissions: Management License Page Upload
    [HttpPost]
    [Route("OfflineLicenseUpload")]
    [SLAuthorize(Permission = new[]
        { "9D8F8215-6792-4326-B478-ADAE0625D786", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
    public async Task<ActionResult> OfflineLicenseUpload()
    {
        // The file is read from the multipart form instead of being bound as a parameter, and only
        // the first uploaded file is used.
        var form = await Request.ReadFormAsync();
        // FirstOrDefault yields null when the form carries no file, and that null is passed on to
        // OfflineLicenseUpload.
        var file = form.Files.FirstOrDefault();

        var response = await _settingsService.OfflineLicenseUpload(file);

        return response.IsOk ? Ok(response) : BadRequest(response);
    }

    //User Permissions: Management License Page Login
    [HttpPost]
    [Route("OnlineLicenseLogin")]
    [SLAuthorize(Permission = new[]
        { "9D8F8215-6792-4326-B478-ADAE0625D786", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
    public async Task<ActionResult> OnlineLicenseLogin(OnlineLicenseItem item)
    {
        var r = await _settingsService.OnlineLicenseLogin(item);

        // Returns 200 whatever the login outcome, so a failed login shows only in the returned
        // object.
        return Ok(r);
    }

    //User Permissions: Management License Page View
    [HttpGet]
    [Route("GetMachineId")]
    [SLAuthorize(Permission = new[]
        { "9D8F8215-6792-4326-B478-ADAE0625D786", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
    public async Task<ActionResult> GetMachineId()
    {
        var r = await _settingsService.GetMachineId();

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions View
    [HttpGet]
    [Route("GetOfflineLicenseInfo")]
    [SLAuthorize]
    public async Task<ActionResult> GetOfflineLicenseInfo()
    {
        var r = await _settingsService.GetOfflineLicenseInfo();

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions View
    [HttpGet]
    [Route("GetOnlineLicenseInfo")]
    [SLAuthorize]
    public async Task<ActionResult> GetOnlineLicenseInfo()
    {
        var r = await _settingsService.GetOnlineLicenseInfo();

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Management License Page View
    [HttpGet]
    [Route("GetOnlineLicenseCustomerInfo")]
    [SLAuthorize(Permission = new[]
        { "9D8F8215-6792-4326-B478-ADAE0625D786", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
    public async Task<ActionResult> GetOnlineLicenseCustomerInfo()
    {
        var r = await _settingsService.GetOnlineLicenseCustomerInfo();

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions -
    [HttpGet]
    [Route("OnlineLicenseCheckGrooming")]
    [AllowAnonymous]
    public async Task<ActionResult> OnlineLicenseCheckGrooming()
    {
        // This action is marked [AllowAnonymous] and has no SLAuthorize attribute. Its result is
        // returned with 200 regardless of content.
        var r = await _licenseService.OnlineLicenseCheckGrooming();

        return Ok(r);
    }
}
