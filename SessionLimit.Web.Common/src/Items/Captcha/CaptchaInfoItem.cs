/*
 * Holds a captcha's expected value together with its expiry time.
 */
using System;

namespace SessionLimit.Web.Common.Items.Captcha
{
    public class CaptchaInfoItem
    {
        public string Value { get; set; }

        public DateTime ExpireDate { get; set; }
    }
}
