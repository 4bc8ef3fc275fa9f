/*
 * Selects a role by GUID, marked with the RequiredGuid validation attribute.
 */
using SessionLimit.Common.Attribute;
using System;

namespace SessionLimit.Model.DTOs.Web.Role.Request
{
    public class UsersWithRolesRequestDto
    {
        [RequiredGuid]
        public Guid RoleGuid { get; set; }
    }
}
