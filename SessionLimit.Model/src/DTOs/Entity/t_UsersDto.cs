/*
 * Models a directory user in a domain, with identity, names, mail, account state, logon and sync
 * times and an agent flag. It links to the object maps, denied logs, policy maps, sessions, MFA
 * maps and computers that refer to the user.
 */
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_UsersDto : DtoBase
{
    /// <summary>
    /// Every collection starts empty, so related rows can be added without null checks.
    /// </summary>
    public t_UsersDto()
    {
        ADObjectMaps = new HashSet<t_ADObjectMapsDto>();
        ActivityDeniedLogs = new HashSet<t_ActivityDeniedLogsDto>();
        PolicyUserMaps = new HashSet<t_PolicyUserMapsDto>();
        Sessions = new HashSet<t_SessionsDto>();
        MfaMaps = new HashSet<t_MfaMapsDto>();
        Computers = new HashSet<t_ComputersDto>();
    }
    /// <summary>
    /// Unlike on t_ComputersDto and t_DomainsDto, ObjectGUID here carries no GUID validation
    /// attribute.
    /// </summary>
    public Guid ObjectGUID { get; set; }
    [Required]
    [StringLength(64)]
    public string ObjectSid { get; set; }
    public long DomainId { get; set; }
    [Required]
    [StringLength(100)]
    public string SamAccountName { get; set; }
    [StringLength(256)]
    public string DisplayName { get; set; }
    [StringLength(256)]
    public string UserPrincipalName { get; set; }
    [StringLength(256)]
    public string EMail { get; set; }
    /// <summary>
    /// The directory state flags are nullable, which keeps an unknown state distinct from false.
    /// </summary>
    public bool? IsADEnabled { get; set; }
    public bool? IsADDeleted { get; set; }
    public DateTime? LastLogonTimeStamp { get; set; }
    public DateTime? LastLogon { get; set; }
    [StringLength(2048)]
    public string DistinguishedName { get; set; }
    /// <summary>
    /// Non-nullable, unlike the logon and password times.
    /// </summary>
    public DateTime LastADSyncTime { get; set; }
    public DateTime? PwdLastSet { get; set; }
    public bool? IsAgentUser { get; set; }

    public t_DomainsDto Domain { get; set; }
    public ICollection<t_ADObjectMapsDto> ADObjectMaps { get; set; }
    public ICollection<t_ActivityDeniedLogsDto> ActivityDeniedLogs { get; set; }
    public ICollection<t_PolicyUserMapsDto> PolicyUserMaps { get; set; }
    public ICollection<t_SessionsDto> Sessions { get; set; }
    public virtual ICollection<t_MfaMapsDto> MfaMaps { get; set; }

    public ICollection<t_ComputersDto> Computers { get; set; }

}
