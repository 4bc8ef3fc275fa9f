/*
 * Returns a role's name together with its object GUID.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.Role.Response
{
    public class RoleReponseDto
    {
        public string Name { get; set; }
        public Guid ObjectGuid { get; set; }
    }
}
