namespace SessionLimit.Model.Models.View;

/// <summary>
/// Read-only view of open sessions with the user, computer and the name of the last event.
/// </summary>
public class vw_Dashboard
{
    public long SessionId { get; set; }

    public long UserId { get; set; }

    public string Username { get; set; }

    public string Computername { get; set; }

    public string? IpAddress { get; set; }

    public DateTime SessionStart { get; set; }

    public DateTime LastHeartBeat { get; set; }

    public string? ScopeName { get; set; }
}
