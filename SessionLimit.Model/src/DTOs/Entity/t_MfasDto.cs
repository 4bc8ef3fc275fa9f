/*
 * Defines an MFA configuration: which logon kinds require it, which methods are on, an attempt
 * limit, an optional SMS provider, and option types and day intervals for each logon kind. MfaMaps
 * lists who the configuration applies to.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using SessionLimit.Model.Enums;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_MfasDto : DtoBase
{
    public t_MfasDto()
    {
        MfaMaps = new HashSet<t_MfaMapsDto>();
    }

    [Required]
    [StringLength(50)]
    public string Name { get; set; }
    [StringLength(250)]
    public string Description { get; set; }
    public long? SmsProviderId { get; set; }
    [Required]
    public bool RemoteMfaEnabled { get; set; }
    [Required]
    public bool InteractiveMfaEnabled { get; set; }
    [Required]
    public bool IsSmsEnabled { get; set; }
    [Required]
    public bool IsAuthenticationEnabled { get; set; }
    /// <summary>
    /// Non-nullable, so Required always passes and a value of zero is accepted.
    /// </summary>
    [Required]
    public int MaxAttemptCount { get; set; }
    /// <summary>
    /// DefaultValue is metadata only and does not assign 1, so a new instance holds null here.
    /// </summary>
    [DefaultValue((short)1)]
    public short? RemoteLogonOptionType { get; set; }
    public string RemoteLogonOptionTypeStr { get; set; }
    [DefaultValue((short)1)]
    public short? InteractiveLogonOptionType { get; set; }
    public string InteractiveLogonOptionTypeStr { get; set; }
    /// <summary>
    /// Range accepts 1 through 84 and lets null pass, so an unset interval is valid.
    /// </summary>
    [Range(1, 84)]
    [DefaultValue(14)]
    public short? RemoteLogonOptionTypeDayInterval { get; set; }
    [Range(1, 84)]
    [DefaultValue(14)]
    public short? InteractiveLogonOptionTypeDayInterval { get; set; }
    public bool IsOpenSessionEffect { get; set; }

    public virtual t_SmsProvidersDto SmsProvider { get; set; }

    public virtual ICollection<t_MfaMapsDto> MfaMaps { get; set; }
}
