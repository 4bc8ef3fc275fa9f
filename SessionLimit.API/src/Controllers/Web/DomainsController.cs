/*
 * Exposes domain settings over HTTP under api/seslim/web/Domains. Each action passes its query or
 * body input straight to the injected IDomainService and awaits one call. It then returns 200 with
 * the result when IsOk is true, and 400 with the same result object otherwise, so clients get the
 * payload either way. AddDomain and Update also forward the caller address from the base class's
 * GetIp. Every action carries an SLAuthorize permission list.
 */
#region

using Microsoft.AspNetCore.Mvc;
using SessionLimit.API.Attributes;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Domain;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.Items;

#endregion

namespace SessionLimit.API.Controllers.Web;

/// <summary>
/// The [controller] token resolves to Domains, so for example GetAllDomains is served at
/// api/seslim/web/Domains/GetAllDomains.
/// </summary>
[Route("api/seslim/web/[controller]")]
[ApiController]
public class DomainsController : ApiControllerBase
{
    /// <summary>
    /// Assigned once in the constructor from dependency injection; it is the only state the actions
    /// use.
    /// </summary>
    private readonly IDomainService _domainService;

    public DomainsController(IConfiguration config, IDomainService domainService) : base(config)
    {
        _domainService = domainService;
    }

    //User Permissions: Domains Page View
    [HttpGet]
    [Route("GetAllDomains")]
    [SLAuthorize(Permission = new[]
    {
        "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246", "21AE093D-66A4-469C-886B-B857CA272694"
    })]

    public async Task<ActionResult> GetAllDomains()
    {
        var r = await _domainService.GetAll();

        // IsOk alone picks the status code, and the body is the whole result object for both 200
        // and 400.
        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Domains Page View
    [HttpGet]
    [Route("GetDomainByGuid")]
    [SLAuthorize(Permission = new[] { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246", "21AE093D-66A4-469C-886B-B857CA272694" })]
    public async Task<ActionResult> GetDomainByGuid(Guid ObjectGUID)
    {
        // ObjectGUID is a simple type, so [ApiController] binding reads it from the query string
        // rather than the body.
        var r = await _domainService.GetDomainByGuid(ObjectGUID);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Domains Page Add
    [HttpPost]
    [Route("AddDomain")]
    [SLAuthorize(Permission = new[]
        {
            "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246"
        }
    )]
    public async Task<ActionResult> AddDomain(ActiveDirectorySettingsDto domainsDto)
    {
        // GetIp reads the address from the current HttpContext, while the DTO, a complex type, is
        // bound from the JSON request body.
        var ip = GetIp(HttpContext);
        var response = await _domainService.Add(domainsDto, ip);

        return response.IsOk ? Ok(response) : BadRequest(response);
    }

    //User Permissions: Domains Page Update
    [HttpPost]
    [Route("Update")]
    [SLAuthorize(Permission = new[]
        {
            "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246"
        }
    )]
    public async Task<ActionResult> Update(ActiveDirectorySettingsDto domainsDto)
    {
        var ip = GetIp(HttpContext);
        var response = await _domainService.Update(domainsDto, ip);

        return response.IsOk ? Ok(response) : BadRequest(response);
    }


    //User Permissions: Domains Page Delete
    [HttpPost]
    [Route("DeleteByGuid")]
    [SLAuthorize(Permission = new[]
        {
            "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246"
        }
    )]
    public async Task<ActionResult> DeleteByGuid(Guid guid)
    {
        // Although this is a POST, guid is a simple parameter and is bound from the query string.
        // Like AddDomain and Update, this route lists only two of the three permission GUIDs that
        // the read routes accept.
        var r = await _domainService.DeleteByGuid(guid);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Domains Page Add or Update
    [HttpPost]
    [Route("ConnectionTest")]
    [SLAuthorize(Permission = new[]
        { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246", "21AE093D-66A4-469C-886B-B857CA272694" }
    )]
    public async Task<ActionResult> ConnectionTest(ActiveDirectorySettingsDto domainsDto)
    {
        // Unlike AddDomain and Update, no caller address is forwarded here. It accepts the same
        // three permission GUIDs as the read routes even though it is a POST.
        var r = await _domainService.ConnectionTest(domainsDto);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Domains Page Add or Update
    [HttpGet]
    [Route("GetAllAttributes")]
    [SLAuthorize(Permission = new[]
        { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246", "21AE093D-66A4-469C-886B-B857CA272694" }
    )]
    public async Task<ActionResult> GetAllAttributes(Guid ObjectGUID)
    {
        // Looks up by an ObjectGUID taken from the query string, whereas
        // GetAllAttributesByDomainObj below takes a DomainDtoForAdAttribute from the body.
        var r = await _domainService.GetAllAttributes(ObjectGUID);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }

    //User Permissions: Domains Page Add or Update
    [HttpPost]
    [Route("GetAllAttributesByDomainObj")]
    [SLAuthorize(Permission = new[]
        { "C74BD85D-679A-4748-96B1-B427C92E0691", "FCCFAA53-AA6C-4174-9013-0B4617953246", "21AE093D-66A4-469C-886B-B857CA272694" }
    )]
    public async Task<ActionResult> GetAllAttributesByDomainObj(DomainDtoForAdAttribute dto)
    {
        var r = await _domainService.GetAllAttributesByDomainObj(dto);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }
}
