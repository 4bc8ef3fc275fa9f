/*
 * Holds a directory login attempt: the credentials, the domain given by NetBIOS name or GUID, an
 * optional one-time code and a scope id.
 */
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Authentication.Request
{
    public class UserADLoginDto
    {
        /// <summary>
        /// Model validation rejects values longer than 256 characters here and on Password.
        /// </summary>
        [StringLength(256)]
        public string? SamAccountName { get; set; }
        [StringLength(256)]
        public string? Password { get; set; }
        public string? DomainNetBios { get; set; }
        public Guid? DomainGuid { get; set; }       
        public string? OTP { get; set; }
        public long OptionScopeId { get; set; }



    }
}
