/*
 * Declares token creation for a LoginUserGroupItem with an expiry value and an optional
 * fromService flag that defaults to false.
 */
using SessionLimit.Model.DTOs.Web.Authentication.Response;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ITokenService
    {
        Task<string> GetTokenAsync(LoginUserGroupItem item, double pExpTime, bool fromService = false);

    }
}
