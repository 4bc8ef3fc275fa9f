/*
 * Serves release notes under api/seslim/web/ReleaseNotes. It passes the body-bound
 * ReleaseNotesRequestDto to IReleaseNotesService and maps IsOk to 200 or 400, returning the result
 * object either way.
 */
using Microsoft.AspNetCore.Mvc;
using SessionLimit.API.Attributes;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.ReleaseNotes;

namespace SessionLimit.API.Controllers.Web;

[Route("api/seslim/web/[controller]")]
[ApiController]
public class ReleaseNotesController : ApiControllerBase
{
    private readonly IReleaseNotesService _releaseNotesService;

    public ReleaseNotesController(IConfiguration configuration, IReleaseNotesService releaseNotesService) : base(
        configuration)
    {
        _releaseNotesService = releaseNotesService;
    }

    //User Permissions View
    [HttpPost]
    [Route("GetReleaseNotes")]
    [SLAuthorize]
    public async Task<IActionResult> GetReleaseNotes(ReleaseNotesRequestDto dto)
    {
        // SLAuthorize is applied without a Permission list, unlike the permission-gated routes in
        // the other controllers.
        var r = await _releaseNotesService.GetReleaseNotes(dto);

        return r.IsOk ? Ok(r) : BadRequest(r);
    }
}
