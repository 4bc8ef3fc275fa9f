/*
 * Exposes user-management endpoints under api/seslim/web/Users that act on single users, lists of
 * users, or sessions. Each action is gated by SLAuthorize with a permission list and passes its
 * input straight to one IUsersService method. The returned result object is sent as the body, with
 * 400 when IsOk is false and 200 otherwise. Unlike the TFA policy controller, it derives from
 * ControllerBase directly and takes no configuration.
 */
using Microsoft.AspNetCore.Mvc;
using SessionLimit.API.Attributes;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Model;
using SessionLimit.Model.DTOs.Web.User;
using SessionLimit.Model.DTOs.WebApiPrivate;
using SessionLimit.Model.DTOs.Web.Policy.SessionProtection;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.API.Controllers.Web
{
    [Route("api/seslim/web/[controller]")]
    [ApiController]
    public class UsersController : ControllerBase
    {
        /// <summary>
        /// The only dependency. No action does work of its own beyond mapping IsOk to a status
        /// code.
        /// </summary>
        private readonly IUsersService _usersService;

        public UsersController(IUsersService usersService)
        {
            _usersService = usersService;
        }

        /// <summary>
        /// This is a POST because the paging item is a complex type bound from the JSON body. The
        /// nullable isDisabled and isNotAgentUser filters bind from the query string and are null
        /// when left out.
        /// </summary>
        [HttpPost("GetPaginationData")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT, Permissions.USER_TYPE_EDIT, Permissions.POLICIES_EDIT })]
        public async Task<ActionResult> GetPaginationData(PaginationItem<UserSearchDto> pi, bool? isDisabled, bool? isNotAgentUser)
        {
            var x = await _usersService.GetUserList(pi, isDisabled, isNotAgentUser);

            return !x.IsOk
                ? BadRequest(x)
                : Ok(x);
        }

        /// <summary>
        /// This read action and GetPaginationData list all three permissions, while deletion and
        /// logoff list USER_EDIT alone.
        /// </summary>
        [HttpGet("GetUserDetails")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT, Permissions.USER_TYPE_EDIT, Permissions.POLICIES_EDIT })]
        public async Task<ActionResult> GetUserDetails(long id)
        {
            var result = await _usersService.GetUserDetails(id);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// userId is a simple type, so it binds from the query string even on this POST.
        /// </summary>
        [HttpPost("UserDelete")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> UserDelete(long userId)
        {
            var result = await _usersService.UserDelete(userId);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// Takes limitation search items from the body rather than user ids.
        /// </summary>
        [HttpPost("TypeChangeNone")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> TypeChangeNone(List<LimitationSearchDto> pLimitationSearchDto)
        {
            var result = await _usersService.TypeChangeNone(pLimitationSearchDto);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// The parameter is named pUserId, so the query key must be pUserId, not userId.
        /// </summary>
        [HttpPost("EnableInheritance")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> EnableInheritance(long pUserId)
        {
            var result = await _usersService.EnableInheritance(pUserId);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// The id list binds from a JSON array body, for example [12, 15], while the single-user
        /// variant takes one id from the query.
        /// </summary>
        [HttpPost("UserDeleteBulk")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> UserDeleteBulk(List<long> userIdList)
        {
            var result = await _usersService.UserDeleteBulk(userIdList);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// The authenticator reset actions add POLICIES_EDIT to USER_EDIT in their permission list.
        /// </summary>
        [HttpPost("UserResetAuthenticator")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT, Permissions.POLICIES_EDIT })]
        public async Task<ActionResult> UserResetAuthenticator(long userId)
        {
            var result = await _usersService.UserResetAuthenticator(userId);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        [HttpPost("UserResetAuthenticatorBulk")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT, Permissions.POLICIES_EDIT })]
        public async Task<ActionResult> UserResetAuthenticatorBulk(List<long> userIdList)
        {
            var result = await _usersService.UserResetAuthenticatorBulk(userIdList);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        [HttpPost("UserSendLogoff")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> UserSendLogoff(long userId)
        {
            var result = await _usersService.UserSendLogoff(userId);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        [HttpPost("UserOpenSessions")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> UserOpenSessions(long userId)
        {
            var result = await _usersService.UserOpenSessions(userId);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// Works on session ids from the body rather than user ids, unlike the other logoff
        /// actions.
        /// </summary>
        [HttpPost("SendLogoffToSelectedSessions")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> SendLogoffToSelectedSessions(List<long> sessionIdList)
        {
            var result = await _usersService.SendLogoffToSelectedSessions(sessionIdList);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        [HttpPost("UserSendLogoffBulk")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT })]
        public async Task<ActionResult> UserSendLogoffBulk(List<long> userIdList)
        {
            var result = await _usersService.UserSendLogoffBulk(userIdList);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// The route name differs from the service call: this action forwards to
        /// LimitationChangeType.
        /// </summary>
        [HttpPost("UsersChangeType")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT, Permissions.USER_TYPE_EDIT })]
        public async Task<ActionResult> UsersChangeType(UsersChangeTypeDto usersChangeTypeDto)
        {
            var result = await _usersService.LimitationChangeType(usersChangeTypeDto);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }

        /// <summary>
        /// Lists USER_TYPE_EDIT with USER_EDIT, as UsersChangeType does. The DTO binds from the
        /// body.
        /// </summary>
        [HttpPost("UserSetPolicy")]
        [SLAuthorize(Permission = new string[] { Permissions.USER_EDIT, Permissions.USER_TYPE_EDIT })]
        public async Task<ActionResult> UserSetPolicy(UserSetPolicyDto userSetPolicyDto)
        {
            var result = await _usersService.UserSetPolicy(userSetPolicyDto);

            return !result.IsOk
                ? BadRequest(result)
                : Ok(result);
        }
    }
}
