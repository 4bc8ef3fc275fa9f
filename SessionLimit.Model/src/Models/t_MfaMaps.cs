/*
 * Join entity assigning an MFA configuration to a user or a directory object. MfaId is required,
 * both target keys are nullable, and each navigation names the MfaMaps collection on its target.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_MfaMaps : EntityBase
{
    [Required] public long MfaId { get; set; }

    public long? UserId { get; set; }

    public long? ADObjectId { get; set; }

    [ForeignKey("ADObjectId")]
    [InverseProperty("MfaMaps")]
    public virtual t_ADObjects ADObject { get; set; }

    [ForeignKey("MfaId")]
    [InverseProperty("MfaMaps")]
    public virtual t_Mfas Mfa { get; set; }

    [ForeignKey("UserId")]
    [InverseProperty("MfaMaps")]
    public virtual t_Users User { get; set; }
}
