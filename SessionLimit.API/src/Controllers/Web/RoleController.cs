/*
 * Exposes role administration over HTTP, for example GET api/seslim/web/Role/GetRoles. Each action
 * passes its bound input to IRolesService, or to IDomainService for the user lookup, and awaits a
 * result that carries IsOk. When IsOk is false the same object goes back as the body of a 400;
 * otherwise it is the body of a 200. All five actions list the same two permission strings on
 * SLAuthorize. The controller holds only the injected services, so calls may come in any order.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using SessionLimit.API.Attributes;
using SessionLimit.API.Controllers.Base;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model.DTOs.Web.Role.Request;

namespace SessionLimit.API.Controllers.Web
{
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    public class RoleController : ApiControllerBase
    {
        private readonly IRolesService _rolesService;
        private readonly IDomainService _domainService;

        /// <summary>
        /// The configuration goes to ApiControllerBase, and both services are kept for the life of
        /// this controller instance.
        /// </summary>
        public RoleController(IConfiguration config, IRolesService rolesService, IDomainService domainService) : base(config)
        {
            _rolesService = rolesService;
            _domainService = domainService;
        }

        [HttpGet("GetRoles")]
        [SLAuthorize(Permission = new String[] { "FCCFAA53-AA6C-4174-9013-0B4617953246", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
        public async Task<ActionResult> GetRoles()
        {
            var result = await _rolesService.GetRoles();

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        [HttpPost("GetDomainUser")]
        [SLAuthorize(Permission = new String[] { "FCCFAA53-AA6C-4174-9013-0B4617953246", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
        public async Task<ActionResult> GetDomainUser(DomainRequestDto pDomainUserRequestDto)
        {
            // The lookup goes through IDomainService instead of the roles service, which is why
            // this controller takes both dependencies.
            var result = await _domainService.GetDomainUserAndGroup(pDomainUserRequestDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        [HttpPost("RoleAssignment")]
        [SLAuthorize(Permission = new String[] { "FCCFAA53-AA6C-4174-9013-0B4617953246", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
        public async Task<ActionResult> RoleAssignment(RoleAssignmentRequestDto pRoleAssignmentRequestDto)
        {
            var result = await _rolesService.RoleAssignment(pRoleAssignmentRequestDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        [HttpPost("UsersWithRoles")]
        [SLAuthorize(Permission = new String[] { "FCCFAA53-AA6C-4174-9013-0B4617953246", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
        public async Task<ActionResult> UsersWithRolesles(UsersWithRolesRequestDto pUsersWithRolesRequestDto)
        {
            var result = await _rolesService.UsersWithRoles(pUsersWithRolesRequestDto);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

        [HttpPost("UsersRemoveRole")]
        [SLAuthorize(Permission = new String[] { "FCCFAA53-AA6C-4174-9013-0B4617953246", "C74BD85D-679A-4748-96B1-B427C92E0691" })]
        public async Task<ActionResult> UsersRemoveRole(List<long> idList)
        {
            // With [ApiController], the List<long> binds from the JSON body, so clients post an
            // array such as [3, 7]. An empty array reaches the service unchanged.
            var result = await _rolesService.UsersRemoveRole(idList);

            if (!result.IsOk)
                return BadRequest(result);

            return Ok(result);
        }

    }
}
