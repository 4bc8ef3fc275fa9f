/*
 * Carries user, computer and domain ids, a remote flag, an optional MFA option scope and
 * validation id, and a logon unique id.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class MfaInfoDto
    {
        public long UserId { get; set; }
        public long ComputerId { get; set; }
        public long DomainId { get; set; }

        public bool IsRemote { get; set; }
        public long? MfaOptionsScopeId { get; set; }
        public string LogonUniqueId { get; set; }
        public long? MfaValidationId { get; set; }

    }
}
