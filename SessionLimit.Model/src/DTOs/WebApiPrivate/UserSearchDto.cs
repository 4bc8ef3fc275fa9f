/*
 * Holds one user search result: an optional id and user type scope with its name, FQDN, account
 * name, last logon time, and a nullable ResetAuthVisible flag.
 */
using System;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class UserSearchDto
    {
        public long? Id { get; set; }
        public long? UserTypeScopeId { get; set; }
        public string UserTypeScopeName { get; set; }
        public string FQDN { get; set; }
        public string SamAccountName { get; set; }
        public DateTime? LastLogonTimeStamp { get; set; }
        public bool? ResetAuthVisible { get; set; }
    }
}
