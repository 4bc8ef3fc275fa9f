namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Provides helper methods for handling user login operations.
    /// Implements the Singleton pattern for centralized access to login-related utilities.
    /// </summary>
    public class LoginHelper : Generic.Singleton<LoginHelper>
    {
        /// <summary>
        /// Asynchronously retrieves a PrincipalContext object based on the provided connection item.
        /// </summary>
        /// <param name="connectionItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection
        /// details for the desired context.
        /// </param>
        ///
        /// <returns>
        /// A Task that represents the asynchronous operation. The task result contains a
        /// PrincipalContext object representing the connection context for the specified
        /// connection item.
        /// </returns>
        private async Task<PrincipalContext> GetLoginConnectionObjectAsync(ActiveDirectorySettingsDto connectionItem)
        {
            // Options follow the TLS flag: SSL with Negotiate when set, otherwise Negotiate with
            // Kerberos sealing and signing.
            var conOptions = await GetContextOptions(connectionItem);

            if (connectionItem.AdAuthentication)
            {
                // The server string carries the port as "host:port"; a null container uses the
                // domain's default naming context.
                return await Task.FromResult(new PrincipalContext(
                    ContextType.Domain,
                    $"{connectionItem.FQDN}:{connectionItem.Port}",
                    null,
                    conOptions,
                    connectionItem.UserName,
                    connectionItem.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr)));
            }

            return await Task.FromResult(new PrincipalContext(
                    ContextType.Domain,
                    $"{connectionItem.FQDN}:{connectionItem.Port}",
                    null,
                    conOptions));
        }

        /// <summary>
        /// Attempts to log in a user with the specified credentials using the provided connection
        /// details.
        /// </summary>
        /// <remarks>
        /// If authentication fails or an error occurs, the <see cref="LoginResultItem.IsSuccess"/>
        /// property is set to <see langword="false"/> and the <see
        /// cref="LoginResultItem.Message"/> property provides information about the failure or
        /// exception. The method does not throw exceptions.
        /// </remarks>
        /// <param name="connectionItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// Active Directory to authenticate against.
        /// </param>
        /// <param name="pUserADLoginDto">
        /// <see cref="UserADLoginDto"/> containing the user's name and password to authenticate.
        /// </param>
        ///
        /// <returns>
        /// A <see cref="LoginResultItem"/> object that describes the result of the login attempt,
        /// including whether authentication was successful, any relevant message, and the user's
        /// Active Directory object identifier if available.
        /// </returns>
        public async Task<LoginResultItem> LoginUser(ActiveDirectorySettingsDto connectionItem, UserADLoginDto pUserADLoginDto)
        {
            try
            {
                // Sets the same fields that CheckUserCredentialsAsync assigns again; the passed
                // settings object is changed for the caller.
                connectionItem.AdAuthentication = true;
                connectionItem.UserName = pUserADLoginDto.SamAccountName;
                connectionItem.Password = pUserADLoginDto.Password.ToDecrypt(ApplicationStatics.ProcudctGUIDStr);

                // CheckUserCredentialsAsync catches its own exceptions, so a directory outage also
                // ends here as success false.
                var (success, objectGuid) = await LdapHelper.Instance.CheckUserCredentialsAsync(connectionItem, pUserADLoginDto);

                string logonMessage = success ? string.Empty : "The user name or password is incorrect";

                // IsDomainConnectionSuccess is set to true whenever no exception escaped,
                // including failed credentials.
                return new()
                {
                    IsSuccess = success,
                    Message = logonMessage,
                    IsDomainConnectionSuccess = true,
                    UserObjectGUID = objectGuid
                };
            }
            catch (Exception ex)
            {
                return new()
                {
                    IsSuccess = false,
                    IsDomainConnectionSuccess = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Retrieves the appropriate context options for the current domain connection based on the
        /// specified connection settings and authentication state.
        /// </summary>
        /// <param name="connectionItem">
        /// The <see cref="ActiveDirectorySettingsDto"/> containing the connection details for the
        /// domain.
        /// </param>
        ///
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains a
        /// <see cref="ContextOptions"/> value indicating the context options to use for the
        /// specified connection settings.
        /// </returns>
        private async Task<ContextOptions> GetContextOptions(ActiveDirectorySettingsDto connectionItem)
        {
            // Negotiate is always included; SecureSocketLayer needs the directory server to accept
            // LDAPS on the configured port.
            return await Task.FromResult(connectionItem.TLS
                ? ContextOptions.Negotiate | ContextOptions.SecureSocketLayer
                : ContextOptions.Negotiate | ContextOptions.Sealing | ContextOptions.Signing);
        }
    }
}
