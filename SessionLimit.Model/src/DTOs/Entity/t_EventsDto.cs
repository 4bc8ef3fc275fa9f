/*
 * Records one activity event within a session, with its type scope, source address and subnet,
 * hash and syslog state, and links to the denied-activity logs tied to it.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_EventsDto : DtoBase
{
    public t_EventsDto()
    {
        t_ActivityDeniedLogsDto = new HashSet<t_ActivityDeniedLogsDto>();
    }

    [Required]
    public long ActivityTypeScopeId { get; set; }
    /// <summary>
    /// Holds the type name alongside ActivityTypeScopeId, so both can be read without loading
    /// ActivityTypeScope.
    /// </summary>
    public string ActivityTypeScopeName { get; set; }
    [Required]
    public long SessionId { get; set; }
    [StringLength(20)]
    public string IPAddress { get; set; }
    [StringLength(16)]
    public string Subnet { get; set; }
    [StringLength(256)]
    public string EventHash { get; set; }
    /// <summary>
    /// Nullable, which allows a third state besides sent and not sent.
    /// </summary>
    public bool? SyslogSent { get; set; }
    public bool IsRemote { get; set; }
    public string SamAccountName { get; set; }

    public t_ScopesDto ActivityTypeScope { get; set; }
    public t_SessionsDto Session { get; set; }

    public ICollection<t_ActivityDeniedLogsDto> t_ActivityDeniedLogsDto { get; set; }

}
