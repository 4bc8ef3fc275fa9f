/*
 * Entity tracking one MFA validation for a user on a computer, optionally within a session. It
 * holds the OTP code and expiry, reference code, SMS-sent flag, attempt count, status and option
 * scopes, and whether the session is active.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_MfaValidations : EntityBase
{
    [Required]
    public long UserId { get; set; }
    
    [Required]
    public long ComputerId { get; set; }
    
    public long? SessionId { get; set; }
    
    [Required]
    public DateTime OTPExpireDate { get; set; }
    
    [Required]
    public bool IsSmsSent { get; set; }
    
    [Required]
    public int AttemptCount { get; set; }
    
    [Required]
    public long StatuScopeId { get; set; }
    
    public long? OptionScopeId { get; set; }

    /// <summary>
    /// Capped at 255 characters, like the same-named field on t_ActivityDeniedLogs.
    /// </summary>
    [StringLength(255)]
    public string LogonUniqueId { get; set; }
    
    public string? ReferenceCode { get; set; }
    
    public string? OTPCode { get; set; }
    
    public bool IsSessionActive { get; set; }

    [ForeignKey("SessionId")]
    [InverseProperty("MfaValidations")]
    public virtual t_Sessions Session { get; set; }

    /// <summary>
    /// Status and option both reference t_Scopes, so distinct inverse names separate the two
    /// relationships; OptionScopeId is nullable while StatuScopeId is required.
    /// </summary>
    [ForeignKey("StatuScopeId")]
    [InverseProperty("MfaValidationsStatuScopes")]
    public virtual t_Scopes StatuScope { get; set; }
    
    [ForeignKey("OptionScopeId")]
    [InverseProperty("MfaValidationsOptionScopes")]
    public virtual t_Scopes OptionScope { get; set; }
    
    [ForeignKey("UserId")]
    [InverseProperty("MfaValidations")]
    public virtual t_Users User { get; set; }
    
    [ForeignKey("ComputerId")]
    [InverseProperty("MfaValidations")]
    public virtual t_Computers Computer { get; set; }
}
