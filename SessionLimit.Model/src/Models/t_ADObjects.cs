/*
 * Entity for a directory object synced from a domain, holding its identifying attributes (GUID,
 * SID, account name, distinguished name) plus two required scope references and an optional
 * domain. The constructor seeds every collection with an empty HashSet so callers can add maps to
 * a new object before it is saved. The five collections are the far ends of the map entities for
 * AD links, policies, MFA and roles.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Common.Attribute;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_ADObjects : EntityBase
{
    public t_ADObjects()
    {
        ADObjectMaps = new HashSet<t_ADObjectMaps>();
        PolicyComputerMaps = new HashSet<t_PolicyComputerMaps>();
        PolicyUserMaps = new HashSet<t_PolicyUserMaps>();
        MfaMaps = new HashSet<t_MfaMaps>();
        RoleMaps = new HashSet<t_RoleMaps>();
    }

    [Required] public long ADObjectTypeScopeId { get; set; }
    
    [Required] public long ProtectionScopeId { get; set; }
    
    /// <summary>
    /// Nullable, so an object may exist without a domain; the Domain navigation is then null.
    /// </summary>
    public long? DomainId { get; set; }
    
    /// <summary>
    /// Capped at 255 characters; the other string attributes carry no length limit here.
    /// </summary>
    [StringLength(255)] public string? Name { get; set; }
    
    [RequiredGuid] public Guid ObjectGUID { get; set; }
    
    public DateTime? WhenCreated { get; set; }
    
    public DateTime? WhenChanged { get; set; }
    
    public string? DistinguishedName { get; set; }
    
    public string? ObjectSid { get; set; }
    
    public string? SamAccountName { get; set; }
    
    public string? SamAccountType { get; set; }
    
    public string? ObjectCategory { get; set; }

    /// <summary>
    /// Two keys point at t_Scopes. The distinct InverseProperty names, ADObjects and
    /// ProtectionADObjects, let the model tell these two relationships apart instead of seeing one
    /// ambiguous pair.
    /// </summary>
    [ForeignKey("ADObjectTypeScopeId")]
    [InverseProperty("ADObjects")]
    public virtual t_Scopes ADObjectTypeScope { get; set; }
    

    [ForeignKey("ProtectionScopeId")]
    [InverseProperty("ProtectionADObjects")]
    public virtual t_Scopes ProtectionScope { get; set; }
    
    [ForeignKey("DomainId")]
    [InverseProperty("ADObjects")]
    public virtual t_Domains Domain { get; set; }

    [InverseProperty("ADObject")]
    public virtual ICollection<t_ADObjectMaps> ADObjectMaps { get; set; }
    
    [InverseProperty("ADObject")]
    public virtual ICollection<t_PolicyComputerMaps> PolicyComputerMaps { get; set; }
    
    [InverseProperty("ADObject")]
    public virtual ICollection<t_PolicyUserMaps> PolicyUserMaps { get; set; }
    
    [InverseProperty("ADObject")]
    public virtual ICollection<t_MfaMaps> MfaMaps { get; set; }
    
    [InverseProperty("ADObject")]
    public virtual ICollection<t_RoleMaps> RoleMaps { get; set; }
}
