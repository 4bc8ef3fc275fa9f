using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// Grants a role either to a user (UserId) or to a directory group (ADObjectId).
/// </summary>
public class t_RoleMaps : EntityBase
{
    [Required] public long RoleId { get; set; }

    public long? UserId { get; set; }

    public long? ADObjectId { get; set; }

    [ForeignKey("RoleId")]
    [InverseProperty("RoleMaps")]
    public virtual t_Roles Role { get; set; }

    [ForeignKey("UserId")]
    [InverseProperty("RoleMaps")]
    public virtual t_Users User { get; set; }

    [ForeignKey("ADObjectId")]
    [InverseProperty("RoleMaps")]
    public virtual t_ADObjects ADObject { get; set; }
}
