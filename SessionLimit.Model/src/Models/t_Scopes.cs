/*
 * Each row is one lookup value of the scope tree, such as an action type, an IP rule kind or a
 * two-factor state, grouped under a parent row through ParentId. The constructor fills every
 * navigation collection with an empty HashSet, so a new row can take children before EF Core has
 * loaded anything. Each InverseProperty names the matching navigation on the other entity.
 * t_Actions, t_MfaValidations and t_PortalMfaValidations each point here twice, so those names are
 * what tell their two links apart.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_Scopes : EntityBase
{
    public t_Scopes()
    {
        InverseParent = new HashSet<t_Scopes>();
        ADObjects = new HashSet<t_ADObjects>();
        ProtectionADObjects = new HashSet<t_ADObjects>();
        ActionActionStatusScopes = new HashSet<t_Actions>();
        ActionActionTypeScopes = new HashSet<t_Actions>();
        ActivityDeniedLogs = new HashSet<t_ActivityDeniedLogs>();
        Events = new HashSet<t_Events>();
        IPPolicies = new HashSet<t_IPPolicies>();
        MfaValidationsStatuScopes = new HashSet<t_MfaValidations>();
        MfaValidationsOptionScopes = new HashSet<t_MfaValidations>();
        PortalMfaValidationsStatuScopes = new HashSet<t_PortalMfaValidations>();
        PortalMfaValidationsOptionScopes = new HashSet<t_PortalMfaValidations>();
        UsersTypeScopes = new HashSet<t_Users>();
    }

    /// <summary>
    /// Null on a root row; a value such as IPTypeScopeEnum.SpecifiedIP sits under the row of its
    /// block.
    /// </summary>
    public long? ParentId { get; set; }

    [Required] [StringLength(50)] public string ScopeName { get; set; }

    public int? IntValue { get; set; }

    [StringLength(50)] public string? StringValue { get; set; }

    public int ScopeOrder { get; set; }

    [StringLength(255)] public string? Description { get; set; }

    [ForeignKey("ParentId")]
    [InverseProperty("InverseParent")]
    public virtual t_Scopes Parent { get; set; }

    /// <summary>
    /// Children of this row, the other end of ParentId.
    /// </summary>
    [InverseProperty("Parent")]
    public virtual ICollection<t_Scopes> InverseParent { get; set; }

    /// <summary>
    /// ADObjects and ProtectionADObjects are two separate links from t_ADObjects: one for its
    /// object type and one for its protection scope.
    /// </summary>
    [InverseProperty("ADObjectTypeScope")]
    public virtual ICollection<t_ADObjects> ADObjects { get; set; }

    [InverseProperty("ProtectionScope")]
    public virtual ICollection<t_ADObjects> ProtectionADObjects { get; set; }

    /// <summary>
    /// An action row points here twice, once for its status and once for its type, so each of the
    /// two needs its own collection.
    /// </summary>
    [InverseProperty("ActionStatusScope")]
    public virtual ICollection<t_Actions> ActionActionStatusScopes { get; set; }

    [InverseProperty("ActionTypeScope")]
    public virtual ICollection<t_Actions> ActionActionTypeScopes { get; set; }

    [InverseProperty("ActivityTypeScope")]
    public virtual ICollection<t_ActivityDeniedLogs> ActivityDeniedLogs { get; set; }

    [InverseProperty("ActivityTypeScope")]
    public virtual ICollection<t_Events> Events { get; set; }

    [InverseProperty("IPTypeScope")]
    public virtual ICollection<t_IPPolicies> IPPolicies { get; set; }

    [InverseProperty("StatuScope")]
    public virtual ICollection<t_MfaValidations> MfaValidationsStatuScopes { get; set; }

    [InverseProperty("OptionScope")]
    public virtual ICollection<t_MfaValidations> MfaValidationsOptionScopes { get; set; }

    [InverseProperty("StatuScope")]
    public virtual ICollection<t_PortalMfaValidations> PortalMfaValidationsStatuScopes { get; set; }

    [InverseProperty("OptionScope")]
    public virtual ICollection<t_PortalMfaValidations> PortalMfaValidationsOptionScopes { get; set; }

    [InverseProperty("UsersTypeScope")]
    public virtual ICollection<t_Users> UsersTypeScopes { get; set; }
}
