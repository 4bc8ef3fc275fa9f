/*
 * Bundles a signed-in user's identity with their group memberships, role names, role GUIDs and the
 * domain GUID.
 */
namespace SessionLimit.Model.DTOs.Web.Authentication.Response
{
    public class LoginUserGroupItem
    {
        /// <summary>
        /// Fills the user object and every list, so callers can add entries without null checks;
        /// DomainObjectGuid starts as Guid.Empty.
        /// </summary>
        public LoginUserGroupItem() 
        {
            User = new TokenUserInfoDto();
            this.Groups = new List<TokenGroupInfoDto>();
            this.Roles = new List<string>();
            this.RolesGuid = new List<Guid>();
        }
        public TokenUserInfoDto User { get; set; }
        public List<TokenGroupInfoDto> Groups { get; set; }
        public List<string> Roles { get; set; }
        /// <summary>
        /// Roles and RolesGuid are separate lists, and nothing here keeps them the same length or
        /// order.
        /// </summary>
        public List<Guid> RolesGuid { get; set; }   
        /// <summary>
        /// TokenUserInfoDto has its own DomainObjectGuid, which is set apart from this one.
        /// </summary>
        public Guid DomainObjectGuid {  get; set; }
    }

    /// <summary>
    /// A group reference by account name and optional GUID.
    /// </summary>
    public class TokenGroupInfoDto
    {
        public string? SamAccountName { get; set; }
        public Guid? ObjectGuid { get; set; }
    }
    /// <summary>
    /// The user's identity; Phone is the only member marked as optional.
    /// </summary>
    public class TokenUserInfoDto
    {
        public string DisplayName { get; set; }
        public Guid ObjectGuid { get; set; }
        public Guid DomainObjectGuid { get; set; }
        public string UserPrincipalName { get; set; }
        public string SamAccountName { get; set; }
        public string? Phone { get; set; }
    }
}
