/*
 * Carries a captcha image as Base64 text, plus its key.
 */
namespace SessionLimit.Web.Common.Items.Captcha
{
    public class CaptchaResponseItem
    {
        public string ImageBase64 { get; set; }

        public string Key { get; set; }
    }
}
