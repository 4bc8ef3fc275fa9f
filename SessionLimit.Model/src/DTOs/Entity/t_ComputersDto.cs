/*
 * Models a computer record under a domain, holding its directory identity, network address, agent
 * details and sync times. Each computer links to one domain and, optionally, to the user who last
 * logged on to it. It also owns collections of object maps, actions, denied-activity logs, policy
 * maps and sessions. InverseProperty names the matching navigation on the other entity for each
 * collection.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_ComputersDto : DtoBase
{
    /// <summary>
    /// Collections start empty, so a new computer can gather related rows without null checks.
    /// </summary>
    public t_ComputersDto()
    {
        t_ADObjectMaps = new HashSet<t_ADObjectMapsDto>();
        t_Actions = new HashSet<t_ActionsDto>();
        t_ActivityDeniedLogs = new HashSet<t_ActivityDeniedLogsDto>();
        t_PolicyComputerMaps = new HashSet<t_PolicyComputerMapsDto>();
        t_Sessions = new HashSet<t_SessionsDto>();
    }
    /// <summary>
    /// As a non-nullable long, DomainId always holds a value, so the Required check cannot fail on
    /// it.
    /// </summary>
    [Required]
    public long DomainId { get; set; }
    [RequiredGuid]
    public Guid ObjectGUID { get; set; }
    [Required]
    [StringLength(50)]
    public string ObjectSid { get; set; }
    [Required]
    [StringLength(50)]
    public string SamAccountName { get; set; }
    [StringLength(50)]
    [Required]
    public string Name { get; set; }
    [StringLength(2048)]
    public string DistinguishedName { get; set; }
    [StringLength(250)]
    public string Description { get; set; }
    [StringLength(20)]
    public string IpAddress { get; set; }
    public DateTime? LastLogonTimestamp { get; set; }
    public DateTime? LastLogon { get; set; }
    public DateTime? PwdLastSet { get; set; }
    public DateTime? LastHeartBeat { get; set; }
    public int? IsADEnabled { get; set; }
    public int? IsADDeleted { get; set; }
    [StringLength(50)]
    public string ComputerUId { get; set; }
    [StringLength(255)]
    public string OperatingSystem { get; set; }
    [StringLength(255)]
    public string AgentVersion { get; set; }
    [Required]
    public DateTime LastADSyncTime { get; set; }
    /// <summary>
    /// Nullable, so a computer may have no recorded last logon user; LastLogonUser follows this
    /// key.
    /// </summary>
    public long? LastLogonUserId { get; set; }

    /// <summary>
    /// ForeignKey ties the Domain navigation to DomainId.
    /// </summary>
    [ForeignKey(nameof(DomainId))]
    [InverseProperty("t_Computers")]
    public t_DomainsDto Domain { get; set; }
    [ForeignKey(nameof(LastLogonUserId))]
    [InverseProperty("t_Computers")]
    public t_UsersDto LastLogonUser { get; set; }
    [InverseProperty(nameof(t_ADObjectMapsDto.Computer))]
    public ICollection<t_ADObjectMapsDto> t_ADObjectMaps { get; set; }
    [InverseProperty(nameof(t_ActionsDto.Computer))]
    public ICollection<t_ActionsDto> t_Actions { get; set; }
    [InverseProperty(nameof(t_ActivityDeniedLogsDto.Computer))]
    public ICollection<t_ActivityDeniedLogsDto> t_ActivityDeniedLogs { get; set; }

    [InverseProperty(nameof(t_PolicyComputerMapsDto.Computer))]
    public ICollection<t_PolicyComputerMapsDto> t_PolicyComputerMaps { get; set; }
    [InverseProperty(nameof(t_SessionsDto.Computer))]
    public ICollection<t_SessionsDto> t_Sessions { get; set; }
}
