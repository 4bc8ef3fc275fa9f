/*
 * Ties a user id to a policy id and an MFA id.
 */
namespace SessionLimit.Model.DTOs.Web.Policy.SessionProtection
{
    public class UserSetPolicyDto
    {
        public long UserId { get; set; }
        public long PolicyId { get; set; }
        public long MfaId { get; set; }
    }
}
