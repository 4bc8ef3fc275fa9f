/*
 * Records one user logon session on a computer in a domain. It holds the session GUID, a start and
 * an optional end, time counters, the Windows session id and a remote flag, plus the actions and
 * events tied to it.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_SessionsDto : DtoBase
{
    public t_SessionsDto()
    {
        t_ActionsDto = new HashSet<t_ActionsDto>();
        t_EventsDto = new HashSet<t_EventsDto>();
    }
    [RequiredGuid]
    public Guid SessionGUID { get; set; }
    public DateTime SessionStart { get; set; }
    /// <summary>
    /// Nullable, so an open session has no end time.
    /// </summary>
    public DateTime? SessionEnd { get; set; }
    public int SessionTime { get; set; }
    public int IdleTime { get; set; }
    [Required]
    public long ComputerId { get; set; }
    [Required]
    public long UserId { get; set; }
    [Required]
    public long DomainId { get; set; }
    public DateTime UserLogonTime { get; set; }
    /// <summary>
    /// Stored next to SessionGUID; agent action replies carry both values.
    /// </summary>
    public int WinSessionId { get; set; }
    public bool IsRemote { get; set; }

    public t_ComputersDto Computer { get; set; }
    public t_DomainsDto Domain { get; set; }
    public t_UsersDto User { get; set; }

    public ICollection<t_ActionsDto> t_ActionsDto { get; set; }
    public ICollection<t_EventsDto> t_EventsDto { get; set; }
}
