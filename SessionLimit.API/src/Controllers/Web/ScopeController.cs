/*
 * Serves one lookup, GET api/seslim/web/Scope/GetListByParentCodeId?pParentId=5, which asks
 * IScopesService for the list under that parent id. The result comes back as a 400 when IsOk is
 * false, else a 200.
 */
using Microsoft.AspNetCore.Mvc;
using SessionLimit.Data.Business.Interfaces;

namespace SessionLimit.API.Controllers.Web
{
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    public class ScopeController : ControllerBase
    {
        private readonly IScopesService _scopeService;

        public ScopeController(IScopesService scopeService)
        {
            _scopeService = scopeService;
        }

        [HttpGet("GetListByParentCodeId")]
        public async Task<ActionResult> GetListByParentCodeId(long pParentId)
        {
            var result = await _scopeService.UstKodIdGoreListeGetir(pParentId);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }
    }
}
