/*
 * Describes one existing session for a logon answer: its computer, domain, start time, remote flag
 * and GUID.
 */
using System;

namespace SessionLimit.Model.DTOs.Agent.Response;

public class SessionResponseDto
{
    public long ComputerId { get; set; }
    public string ComputerName { get; set; }
    public string ComputerUId { get; set; }
    public string DomainName { get; set; }
    public DateTime SessionStart { get; set; }
    public bool IsRemote { get; set; }
    public Guid SessionGUID { get; set; }
}
