/*
 * Holds the SMS message text as a single string.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class SmsTextSettingsDto
    {
        public string smsText { get; set; }
    }
}
