/*
 * Directory connection settings, with defaults for a plain unauthenticated connection.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ActiveDirectorySettingsDto
    {
        public string FQDN { get; set; }
        public bool TLS { get; set; }
        public int Port { get; set; }
        public bool AdAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string MobileAttribute {  get; set; }
        /// <summary>
        /// Defaults are an empty host, no TLS, port 389 (the standard LDAP port), no authentication
        /// and an empty mobile attribute; UserName and Password stay null.
        /// </summary>
        public ActiveDirectorySettingsDto()
        {
            this.FQDN = string.Empty;
            this.TLS = false;
            this.Port = 389;
            this.AdAuthentication = false;
            this.MobileAttribute = string.Empty;

        }
    }
}
