/*
 * Runs a captcha check before an MVC action and, on failure, sets a 400 result carrying a
 * ResultItem so the action does not run. It reads the portal 2FA settings first and skips the
 * check only when the captcha flag is explicitly false. Otherwise the ch header is unscrambled
 * into a key and answer that must equal ck and cue. The key is then decrypted and checked against
 * the answer, and a solved key is recorded in the process-wide memory cache.
 */
using NugetPackageTelrilix.Captcha;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using SessionLimit.Model.DTOs.Web.Authentication.Request;
using Newtonsoft.Json;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Data.Business.Interfaces;
using SessionLimit.Web.Common.Helpers;
using SessionLimit.Web.Common.Generic;
using SessionLimit.Model.DTOs.Web.Settings;
using System.Net.Http.Json;
using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Extensions;
using static NugetPackageTelrilix.Captcha.CaptchaBusiness;

namespace SessionLimit.API.Attributes
{
    public class CaptchaAttribute : Attribute, IActionFilter
    {
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            ResultItem result = new();
            var settingsService = ServiceHelper.GetService<ISettingsService>();
            // Filter methods here are synchronous, so the async settings lookup is blocked on.
            var getSettingsByGuid = settingsService.GetSettingsByGuid(SettingsType.Portal2FASettings).GetAwaiter().GetResult();
            var t_Settings = getSettingsByGuid.Data as SessionLimit.Model.DTOs.Entity.t_SettingsDto;
            Portal2FASettingsDto settings = JsonHelper.Instance.DeserializeObject<Portal2FASettingsDto>(t_Settings.JSON);
            // A null flag counts as enabled.
            if (settings.CaptchaIsEnabled.HasValue)
            {
                if (!settings.CaptchaIsEnabled.Value)
                {
                    return;
                }
            }

            var actionName = context.RouteData.Values["action"] as string;
            // captcha ile gelen istekler

            (bool IsOkHeaders, string eck, string? ecue, string ech) captchaValues = GetCaptchaValues(context.HttpContext.Request.Headers);
            // On the ADLogin action, matched case-insensitively, a ck of "-1" bypasses the captcha
            // when the first action argument, taken as a UserADLoginDto, has a non-empty OTP.
            if (captchaValues.eck == "-1")
            {
                if (actionName?.ToUpper() == "ADLogin".ToUpper())
                {
                    var argsFirstOrDefault = context.ActionArguments?.Values?.FirstOrDefault();
                    UserADLoginDto userADLogin = (UserADLoginDto)argsFirstOrDefault;
                    if (userADLogin.OTP.IsNotNullOrEmpty())
                    {
                        return;
                    }
                }
            }

            (string Key, string Value) captchaHashDecode = CaptchaHashDecode(captchaValues.ech);
            // An empty ch decodes to two empty strings, which fails whenever ck or cue holds text.
            if (captchaHashDecode.Key != captchaValues.eck || captchaHashDecode.Value != captchaValues.ecue)
            {
                result.IsOk = false;
                result.Message = MessageConstants.CaptchaDataIsIncorrect;
                context.Result = new BadRequestObjectResult(result);
                return;
            }
            // The key is sealed with the server's secret, so a client can neither read the answer
            // nor make a key; text that is no such cipher comes back unchanged and is refused.
            string captchaKey = captchaValues.eck?.ToDecrypt(JwtSettingsConstants.Secret);
            CaptchaValidationResultEnum captchaValidationResultEnum = captchaKey == captchaValues.eck ? CaptchaValidationResultEnum.NotValid : new CaptchaBusiness().IsValidCaptcha(captchaValues.ecue, captchaKey, false);
            // A solved key is used once: it is kept as used until it expires.
            if (captchaValidationResultEnum == CaptchaValidationResultEnum.Valid && !System.Runtime.Caching.MemoryCache.Default.Add("UsedCaptcha" + captchaValues.eck, true, DateTimeOffset.Now.AddSeconds(new CaptchaOptions().CaptchaExpireSecond)))
            {
                // MemoryCache.Add returns false when the key is already present, so a repeat of
                // the same ck inside the expiry window is downgraded here.
                captchaValidationResultEnum = CaptchaValidationResultEnum.NotValid;
            }
            if (captchaValidationResultEnum != CaptchaValidationResultEnum.Valid)
            {
                result.IsOk = false;
                // Expire gets its own message; every other failure, a reuse included, gets the
                // generic one.
                result.Message = captchaValidationResultEnum == CaptchaValidationResultEnum.Expire ? MessageConstants.CaptchaIsExpired : MessageConstants.CaptchaNotValid;
                context.Result = new BadRequestObjectResult(result);
                return;
            }
        }

        /// <summary>
        /// Subtracts 8 from the number before the first dot to get the round count, then drops the
        /// first three characters. Each round copies bar characters to the key, skips bar
        /// characters, copies one to the answer and adds 2 to bar; the remainder is appended to the
        /// key. Example: "10.a-1bcd---2efg" gives 2 rounds, key "abcdefg", answer "12".
        /// </summary>
        private (string, string) CaptchaHashDecode(string CaptchaHash)
        {
            if (CaptchaHash.IsNullOrEmpty())
            {
                return (string.Empty, string.Empty);
            }

            int length = Convert.ToInt32(CaptchaHash.Split('.')[0]) - 8;
            CaptchaHash = CaptchaHash.Substring(3);
            var eck = string.Empty;
            var ecue = string.Empty;
            var cursor = 0;
            var bar = 1;
            for (int i = 0; i < length; i++)
            {
                eck += CaptchaHash.Substring(cursor, bar);
                cursor += bar * 2;
                ecue += CaptchaHash.Substring(cursor, 1);
                cursor += 1;
                bar += 2;
            }
            eck += CaptchaHash.Substring(cursor);
            return (eck, ecue);
        }

        (bool IsOkHeaders, string? eck, string? ecue, string? ech) GetCaptchaValues(IHeaderDictionary headers)
        {
            // Header keys match case-sensitively; an absent header yields null.
            var eck = headers.FirstOrDefault(p => p.Key == "ck").Value.FirstOrDefault();
            var ecue = headers.FirstOrDefault(p => p.Key == "cue").Value.FirstOrDefault();
            var ech = headers.FirstOrDefault(p => p.Key == "ch").Value.FirstOrDefault();

            if (string.IsNullOrEmpty(eck) || string.IsNullOrEmpty(ech))
            {
                return (false, eck, ecue, ech);
            }
            return (true, eck, ecue, ech);
        }
    }
}
