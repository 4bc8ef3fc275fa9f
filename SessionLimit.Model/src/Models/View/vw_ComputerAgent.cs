namespace SessionLimit.Model.Models.View;

/// <summary>
/// Read-only view of computers with an agent: heartbeat, last logged-on user and the end of the
/// latest session (null while that session is open).
/// </summary>
public class vw_ComputerAgent
{
    public long ComputerId { get; set; }

    public string ComputerName { get; set; }

    public string ComputerDomainName { get; set; }

    public string? IpAddress { get; set; }

    public DateTime? LastHeartBeat { get; set; }

    public string? LastLoggedUserName { get; set; }

    public string? LastLoggedUserDomainName { get; set; }

    public string? OperatingSystem { get; set; }

    public string? AgentVersion { get; set; }

    public DateTime? SessionEnd { get; set; }

    public DateTime? LastLogon { get; set; }
}
