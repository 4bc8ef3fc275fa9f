/*
 * Builds a JWT signed with HMAC-SHA256 for a logged-in user. GetTokenAsync checks the expiry in
 * minutes, replacing any value outside 10 to 43200 with 60, and then calls CreateTokenAsync with
 * the secret from JwtSettingsConstants. The token carries a "name" claim holding the serialized
 * user item and one role claim for each role GUID.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using SessionLimit.Web.Common.Constants;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Model.DTOs.Web.Authentication.Response;
using SessionLimit.Data.Business.Interfaces;

namespace SessionLimit.Data.Business.Services
{
    public class TokenService : ITokenService
    {
        private async Task<string> CreateTokenAsync(LoginUserGroupItem pLoginUserGroupItem, string pSecret, double pTokenExpireValue)
        {
            // A null item or an empty SamAccountName gives an empty string instead of a token.
            if (pLoginUserGroupItem == null || pLoginUserGroupItem.User.SamAccountName.IsNullOrEmpty())
            {
                return string.Empty;
            }

            List<Claim> claims = new()
            {
                new Claim("name", pLoginUserGroupItem.Serialize())
            };

            foreach (Guid roleGuid in pLoginUserGroupItem.RolesGuid)
            {
                claims.Add(new Claim(ClaimTypes.Role, roleGuid.ToString()));
            }

            var tokenHandler = new JwtSecurityTokenHandler();
            var key = pSecret.ToByteArray();

            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.AddMinutes(pTokenExpireValue),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);

            // The token is created synchronously; Task.FromResult only wraps the string.
            return await Task.FromResult(tokenHandler.WriteToken(token));
        }

        public Task<string> GetTokenAsync(LoginUserGroupItem item, double pExpTime, bool fromService = false)
        {
            // For example, 5 or 43201 becomes 60, while 120 stays 120.
            if (pExpTime < 10 || pExpTime > 43200)
            {
                pExpTime = 60;
            }

            return CreateTokenAsync(item, JwtSettingsConstants.Secret, pExpTime);
        }
    }
}
