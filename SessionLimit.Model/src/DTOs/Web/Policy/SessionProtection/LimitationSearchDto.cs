/*
 * Groups the fields of a session limitation search: the directory object with its type scope,
 * domain and group, the protection type scope, and the policy. Every key is nullable, so any of
 * them can be omitted.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.Policy.SessionProtection
{
    public class LimitationSearchDto
    {
        public long? Id { get; set; }
        public long ?AdObjectTypeScopeId { get; set; }
        public string AdObjectTypeScopeName { get; set; }
        public long ?ProtectionTypeScopeId { get; set; }
        public string ProtectionTypeScopeName { get; set; }
        public string FQDN { get; set; }
        public string SamAccountName { get; set; }
        public string PolicyName { get; set; }
        public long? PolicyId { get; set; }
        public string GroupName { get; set; }
        public Guid? ObjectGuid { get; set; }
        public long? DomainId { get; set; }
        /// <summary>
        /// Policy enabled and protected states are strings here, not booleans.
        /// </summary>
        public string PolicyEnable { get; set; }
        public string PolicyUserMapIsProtected { get; set; }
    }
}
