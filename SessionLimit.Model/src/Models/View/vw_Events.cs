namespace SessionLimit.Model.Models.View;

/// <summary>
/// Read-only view of events joined with their session, user, computer, domain controller and
/// activity scope; the columns follow EventsSearchDto.
/// </summary>
public class vw_Events
{
    public long EventId { get; set; }

    public long UserId { get; set; }

    public long ComputerId { get; set; }

    public string SamAccountName { get; set; }

    public string DomainName { get; set; }

    public string ComputerName { get; set; }

    public string? IpAddress { get; set; }

    public string? DomainController { get; set; }

    public DateTime EventDate { get; set; }

    public DateTime LastLogonTime { get; set; }

    public string ActivityTypeScopeName { get; set; }

    public bool IsRemote { get; set; }
}
