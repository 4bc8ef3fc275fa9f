/*
 * Authorization filter that answers 401 for unauthenticated users and 403 when a Permission list
 * is given and the user holds none of its roles, with role names lowercased by ToLowerEng before
 * matching.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using System.Security.Claims;

namespace SessionLimit.API.Attributes
{
    public class SLAuthorizeAttribute : AuthorizeAttribute, IAuthorizationFilter
    {

        public string[] Permission { get; set; }
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!context.HttpContext.User.Identity.IsAuthenticated)
            {
                context.Result = new StatusCodeResult(401);
            }
            // This check runs even after a 401 was set, so a 403 replaces it when both apply; a
            // null or empty Permission skips it.
            if (Permission != null && Permission.Count() > 0 && !IsUserAuthorized(context.HttpContext.User, Permission))
            {
                context.Result = new StatusCodeResult(403);
            }

        }
        private bool IsUserAuthorized(ClaimsPrincipal user, string[] permission)
        {
            // Membership in this fixed role grants access regardless of the listed permissions.
            if (user.IsInRole("FCCFAA53-AA6C-4174-9013-0B4617953246".ToLowerEng()))
            {
                return true;
            }
            foreach (var permis in permission)
            {
                if (user.IsInRole(permis.ToLowerEng()))
                {
                    return true;
                }

            }
            return false;
        }
    }
}
