/*
 * Notification texts for multi-logon, computer and IP restriction cases, each capped at 1024
 * characters by validation, plus a message duration validated to 0 through 600 and a language.
 */
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class GeneralNotificationSettingsDto
    {
        [MaxLength(1024)]
        public string MultilogonMessage { get; set; }
        [MaxLength(1024)]
        public string ComputerRestriction { get; set; }
        [MaxLength(1024)]
        public string IpRestrictionMessage { get; set; }
        [Range(0, 600)]
        public int MessageDurationTime { get; set; }
        public long LanguageScopeId { get; set; }
        public string LanguageCode { get; set; }
    }
}
