/*
 * Join entity linking a policy to a user or a directory object with an IsProtected flag. Unlike
 * the computer map, all three keys are nullable, so even the policy link is optional.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_PolicyUserMaps : EntityBase
{
    public long? PolicyId { get; set; }

    public long? UserId { get; set; }

    public long? ADObjectId { get; set; }
    
    public bool IsProtected { get; set; }

    [ForeignKey("PolicyId")]
    [InverseProperty("PolicyUserMaps")]
    public virtual t_Policies Policy { get; set; }

    [ForeignKey("UserId")]
    [InverseProperty("PolicyUserMaps")]
    public virtual t_Users? User { get; set; }

    [ForeignKey("ADObjectId")]
    [InverseProperty("PolicyUserMaps")]
    public virtual t_ADObjects? ADObject { get; set; }
}
