using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using SessionLimit.Model.DTOs.Web.Authentication.Response;

namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Changes the user of the current request, so that SessionHelper.User gives the new values
    /// for the rest of the request. The client's token is not changed.
    /// </summary>
    public class UserSessionHelper
    {
        public void SetUser(HttpContext httpContext, LoginUserGroupItem user)
        {
            if (httpContext == null || user == null)
                return;

            if (httpContext.User?.Identity is ClaimsIdentity identity)
            {
                foreach (var claim in identity.FindAll(SessionHelper.UserClaim).ToList())
                    identity.RemoveClaim(claim);

                identity.AddClaim(new Claim(SessionHelper.UserClaim, user.Serialize()));
            }

            httpContext.Items[SessionHelper.UserItemKey] = user;
        }
    }
}
