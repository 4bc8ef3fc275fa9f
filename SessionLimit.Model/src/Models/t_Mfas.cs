/*
 * Entity for an MFA configuration: name, description, optional SMS provider, and switches for
 * remote MFA, interactive MFA, SMS and authentication. It also holds a maximum attempt count and
 * optional logon option types with day intervals. Users and directory objects link through
 * MfaMaps, which the constructor starts empty.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_Mfas : EntityBase
{
    public t_Mfas()
    {
        MfaMaps = new HashSet<t_MfaMaps>();
    }

    [Required] [StringLength(50)] public string Name { get; set; }

    [StringLength(250)] public string? Description { get; set; }

    /// <summary>
    /// Nullable, so a configuration may have no SMS provider; SmsProvider is then null.
    /// </summary>
    public long? SmsProviderId { get; set; }

    [Required] public bool RemoteMfaEnabled { get; set; }

    [Required] public bool InteractiveMfaEnabled { get; set; }

    [Required] public bool IsSmsEnabled { get; set; }
    
    [Required] public bool IsAuthenticationEnabled { get; set; }
    
    [Required] public int MaxAttemptCount { get; set; }

    [Required] public bool IsOpenSessionEffect { get; set; }
    
    public short? RemoteLogonOptionType { get; set; }

    public short? InteractiveLogonOptionType { get; set; }
    
    public short? RemoteLogonOptionTypeDayInterval { get; set; }
    
    public short? InteractiveLogonOptionTypeDayInterval { get; set; }
    
    [ForeignKey("SmsProviderId")]
    [InverseProperty("Mfas")]
    public virtual t_SmsProviders SmsProvider { get; set; }

    [InverseProperty("Mfa")]
    public virtual ICollection<t_MfaMaps> MfaMaps { get; set; }
}
