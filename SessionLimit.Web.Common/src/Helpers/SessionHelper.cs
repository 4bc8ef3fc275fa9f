using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SessionLimit.Model.DTOs.Web.Authentication.Response;

namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// The signed-in portal user of the current request, read from the JWT "name" claim (the JSON
    /// of LoginUserGroupItem), and the request's language.
    /// </summary>
    public static class SessionHelper
    {
        internal const string UserClaim = "name";
        internal const string UserItemKey = "SessionHelper.User";

        /// <summary>
        /// The current user; an empty item (ObjectGuid Guid.Empty) when there is no request or no
        /// signed-in user.
        /// </summary>
        public static LoginUserGroupItem User
        {
            get
            {
                var httpContext = ServiceHelper.GetHttpContextAccessor()?.HttpContext;
                if (httpContext == null)
                    return new LoginUserGroupItem();

                if (httpContext.Items.TryGetValue(UserItemKey, out var cached) && cached is LoginUserGroupItem item)
                    return item;

                var claim = httpContext.User?.FindFirst(UserClaim) ?? httpContext.User?.FindFirst(ClaimTypes.Name);
                LoginUserGroupItem user = null;
                try
                {
                    user = claim?.Value.Deserialize<LoginUserGroupItem>();
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.Write(ex.ToString(), 9013, true, null, nameof(SessionHelper), true);
                }

                user ??= new LoginUserGroupItem();
                httpContext.Items[UserItemKey] = user;
                return user;
            }
        }

        /// <summary>
        /// Two-letter language of the request (Accept-Language), else the configured
        /// Localization:DefaultLanguage, else "en".
        /// </summary>
        public static string Language
        {
            get
            {
                var header = ServiceHelper.GetHttpContextAccessor()?.HttpContext?.Request.Headers.AcceptLanguage.ToString();
                if (header.IsNotNullOrEmpty())
                {
                    var first = header.Split(',')[0].Split(';')[0].Trim();
                    if (first.Length >= 2 && first != "*")
                        return first.Substring(0, 2).ToLowerEng();
                }

                var configured = ServiceHelper.GetService<IConfiguration>()?[$"{Items.LocalizationItem.Path}:DefaultLanguage"];
                return configured.IsNotNullOrEmpty() ? configured : "en";
            }
        }
    }
}
