/*
 * Exposes HTTP endpoints for two-factor policies under api/seslim/web/TFAPolicy, each guarded by
 * SLAuthorize with POLICIES_EDIT. Every action forwards its input to one service call and returns
 * the service result as the body, with 400 when IsOk is false and 200 otherwise. IMfasService
 * handles the policy records, and IMfaMapsService handles the links between a policy and its
 * users.
 */
using Microsoft.AspNetCore.Mvc;
using SessionLimit.API.Attributes;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.DTOs.Web.Policy.TFA;

namespace SessionLimit.API.Controllers.Web
{
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    public class TFAPolicyController : ApiControllerBase
    {
        private readonly IMfasService _mfasService;
        /// <summary>
        /// Separate service for the policy-to-user maps. Its actions take a policy id rather than a
        /// map id.
        /// </summary>
        private readonly IMfaMapsService _mfaMapsService;

        public TFAPolicyController(
            IConfiguration configuration,
            IMfasService mfasService,
            IMfaMapsService mfaMapsService) : base(configuration)
        {
            _mfasService = mfasService;
            _mfaMapsService = mfaMapsService;
        }

        [HttpGet("GetTFAPolicyById")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> GetTFAPolicyById(long id)
        {
            var x = await _mfasService.GetTFAPolicyById(id);
            // Any failure reported by the service, whatever its cause, comes back as 400 with the
            // result as the body. This controller never returns 404.
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        [HttpGet("GetAllTFAPolicy")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> GetAllTFAPolicy()
        {
            var x = await _mfasService.GetAllTFAPolicy();
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        /// <summary>
        /// Under ApiController, the complex t_MfasDto parameter binds from the JSON request body.
        /// </summary>
        [HttpPost("AddTFAPolicy")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> AddTFAPolicy(t_MfasDto mfaPolicy)
        {
            var x = await _mfasService.AddTFAPolicy(mfaPolicy);
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        [HttpPost("UpdateTFAPolicy")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> UpdateTFAPolicy(t_MfasDto mfaPolicy)
        {
            var x = await _mfasService.UpdateTFAPolicy(mfaPolicy);
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }


        /// <summary>
        /// Although this is a POST, id is a simple type and binds from the query string, not the
        /// body.
        /// </summary>
        [HttpPost("DeleteTFAPolicy")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> DeleteTFAPolicy(long id)
        {
            var x = await _mfasService.DeleteTFAPolicy(id);
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        /// <summary>
        /// The id list binds from a JSON array body, for example [4, 7].
        /// </summary>
        [HttpPost("DeleteTFAPolicies")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> DeleteTFAPolicies(List<long> idList)
        {
            var x = await _mfasService.DeleteTFAPolicies(idList);
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        /// <summary>
        /// The whole map DTO comes from the body, and the service decides whether maps are added or
        /// replaced.
        /// </summary>
        [HttpPost("AddOrUpdateMfaPolicyUserMaps")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> AddOrUpdateMfaPolicyUserMaps(MfaPolicyUserMapsDto mfaPolicyUserMapsDto)
        {
            var x = await _mfaMapsService.AddOrUpdateMfaPolicyUserMaps(mfaPolicyUserMapsDto);
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        [HttpPost("DeleteMfaPolicyUserMaps")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> DeleteMfaPolicyUserMaps(long mfaPolicyId)
        {
            var x = await _mfaMapsService.DeleteMfaPolicyUserMaps(mfaPolicyId);
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        /// <summary>
        /// Registered as POST although named Get. mfaPolicyId binds from the query string, so
        /// clients send it as ?mfaPolicyId=.
        /// </summary>
        [HttpPost("GetMfaPolicyUserMaps")]
        [SLAuthorize(Permission = new string[] { Model.Permissions.POLICIES_EDIT })]
        public async Task<IActionResult> GetMfaPolicyUserMaps(long mfaPolicyId)
        {
            var x = await _mfaMapsService.GetMfaPolicyUserMaps(mfaPolicyId);
            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }
    }
}
