/*
 * Models a directory domain with its identity, NetBIOS and fully qualified names, connection
 * settings and mobile attribute, plus the computers, sessions and users that belong to it.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_DomainsDto : DtoBase
{
    /// <summary>
    /// Collections start empty, so children can be added without null checks.
    /// </summary>
    public t_DomainsDto()
    {
        Computers = new HashSet<t_ComputersDto>();
        Sessions = new HashSet<t_SessionsDto>();
        Users = new HashSet<t_UsersDto>();
    }
    [RequiredGuid]
    public Guid ObjectGUID { get; set; }
    [Required]
    [StringLength(256)]
    public string ObjectSID { get; set; }
    /// <summary>
    /// NetBIOS names are limited to 15 characters here.
    /// </summary>
    [Required]
    [StringLength(15)]
    public string NetBIOS { get; set; }
    [Required]
    [StringLength(256)]
    public string FQDN { get; set; }
    [StringLength(256)]
    public string UserName { get; set; }
    [StringLength(256)]
    public string Password { get; set; }
    /// <summary>
    /// Port is a plain int with no range check.
    /// </summary>
    public int Port { get; set; }
    /// <summary>
    /// Declared nullable yet Required, so validation rejects a domain whose TLS value is null.
    /// </summary>
    [Required]
    public bool? TLS { get; set; }
    public bool AdAuthentication { get; set; }
    [StringLength(50)]
    public string MobileAttribute { get; set; }

    [InverseProperty(nameof(t_ComputersDto.Domain))]
    public ICollection<t_ComputersDto> Computers { get; set; }
    [InverseProperty(nameof(t_SessionsDto.Domain))]
    public ICollection<t_SessionsDto> Sessions { get; set; }
    [InverseProperty(nameof(t_UsersDto.Domain))]
    public ICollection<t_UsersDto> Users { get; set; }
}
