/*
 * A two-factor code sent to a portal user: the code, its expiry, whether an SMS went out, an
 * attempt counter and a status. StatuScopeId and OptionScopeId both point into t_Scopes, and each
 * InverseProperty names its own collection there so EF Core keeps the two links apart.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_PortalMfaValidations : EntityBase
{
    [Required] public long UserId { get; set; }

    public long? OptionScopeId { get; set; }

    [StringLength(50)] public string? OTPCode { get; set; }

    [Required] public DateTime OTPExpireDate { get; set; }

    [Required] public bool IsSmsSent { get; set; }

    /// <summary>
    /// Holds one of the StatuScope values (MfaSent, Verified, Expired).
    /// </summary>
    [Required] public long StatuScopeId { get; set; }

    [StringLength(10)] public string? ReferenceCode { get; set; }

    public short? AttemptCount { get; set; }

    [ForeignKey("StatuScopeId")]
    [InverseProperty("PortalMfaValidationsStatuScopes")]
    public virtual t_Scopes StatuScope { get; set; }

    [ForeignKey("OptionScopeId")]
    [InverseProperty("PortalMfaValidationsOptionScopes")]
    public virtual t_Scopes OptionScope { get; set; }

    [ForeignKey("UserId")]
    [InverseProperty("PortalMfaValidations")]
    public virtual t_Users User { get; set; }
}
