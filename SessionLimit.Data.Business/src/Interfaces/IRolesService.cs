/*
 * Declares role operations: listing roles, assigning a role, listing users with their roles and
 * removing roles, each returning a ResultItem.
 */
using SessionLimit.Model.DTOs.Web.Role.Request;
using SessionLimit.Model.DTOs.Web.Role.Response;
using SessionLimit.Model.Items;
using SessionLimit.Model.Models;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface IRolesService
    {
        Task<ResultItem> GetRoles();
        Task<ResultItem> RoleAssignment(RoleAssignmentRequestDto pRoleAssignmentRequestDto);
        Task<ResultItem> UsersWithRoles(UsersWithRolesRequestDto pUsersWithRolesRequestDto);
        /// <summary>
        /// Takes a list of ids, so one call can change several users.
        /// </summary>
        Task<ResultItem> UsersRemoveRole(List<long> idList);
    }
}
