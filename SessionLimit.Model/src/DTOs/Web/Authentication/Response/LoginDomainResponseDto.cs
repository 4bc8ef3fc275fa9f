/*
 * A domain offered for login, as a display name and a directory object GUID.
 */
namespace SessionLimit.Model.DTOs.Web.Authentication.Response
{
    public class LoginDomainResponseDto 
    {
        public string? Name { get; set; }
        public Guid ObjectGuid { get; set; }
    }
}
