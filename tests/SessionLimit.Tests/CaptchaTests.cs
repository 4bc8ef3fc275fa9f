/*
 * Generates captchas with the library and checks them: a helper returns each captcha together with
 * its answer, read out of the JSON its key carries, and the tests validate that answer in several
 * forms against the same key.
 */
using System;
using Newtonsoft.Json;
using NugetPackageTelrilix.Captcha;
using Xunit;

namespace SessionLimit.Tests
{
    public class CaptchaTests
    {
        private static (CaptchaBusiness.CaptchaResponseItem Captcha, string Text) Generate(int expireSecond)
        {
            var captcha = new CaptchaBusiness().GenerateCaptcha(new CaptchaBusiness.CaptchaOptions { CaptchaExpireSecond = expireSecond });
            // The key is JSON whose Value holds the answer, so the test learns the text without
            // reading the image.
            return (captcha, JsonConvert.DeserializeObject<CaptchaBusiness.CaptchaInfoItem>(captcha.Key).Value);
        }

        [Fact]
        public void GeneratedCaptchaIsPngAndAcceptsOnlyItsText()
        {
            var (captcha, text) = Generate(60);
            var png = Convert.FromBase64String(captcha.ImageBase64);

            // The first four bytes must be the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            Assert.Equal(4, text.Length);
            var business = new CaptchaBusiness();
            // The answer in upper case still validates, while an extra character gives NotValid
            // and an empty answer gives NullParametter rather than NotValid.
            Assert.Equal(CaptchaBusiness.CaptchaValidationResultEnum.Valid, business.IsValidCaptcha(text.ToUpperInvariant(), captcha.Key));
            Assert.Equal(CaptchaBusiness.CaptchaValidationResultEnum.Valid, business.IsValidCaptcha(text, captcha.Key, true));
            Assert.Equal(CaptchaBusiness.CaptchaValidationResultEnum.NotValid, business.IsValidCaptcha(text + "x", captcha.Key));
            Assert.Equal(CaptchaBusiness.CaptchaValidationResultEnum.NullParametter, business.IsValidCaptcha("", captcha.Key));
        }

        [Fact]
        public void ExpiredCaptchaIsRefused()
        {
            // A lifetime of minus one second puts expiry before the check, so even the correct
            // text gets Expire instead of Valid.
            var (captcha, text) = Generate(-1);

            Assert.Equal(CaptchaBusiness.CaptchaValidationResultEnum.Expire, new CaptchaBusiness().IsValidCaptcha(text, captcha.Key));
        }
    }
}
