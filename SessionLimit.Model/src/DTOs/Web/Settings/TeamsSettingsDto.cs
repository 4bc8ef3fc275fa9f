/*
 * A named webhook address with an active flag.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class TeamsSettingsDto
    {
        public string DisplayName { get; set; }
        public string WebhookAddress { get; set; }
        public bool IsActive { get; set; }
    }
}
