/*
 * Portal two-factor settings: SMS and authenticator switches, a code generation stop flag, and
 * nullable failed-attempt, reset-timeout and captcha values that can be left unset.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class Portal2FASettingsDto
    {
        public bool IsSmsEnabled { get; set; }
        public bool IsAuthenticatorEnabled { get; set; }
        public bool StopCodeGenaration { get; set; }
        public short? FailedAttempt { get; set; }
        public short? ResetTimeoutMinute { get; set; }
        public bool? CaptchaIsEnabled { get; set; }
    }
}
