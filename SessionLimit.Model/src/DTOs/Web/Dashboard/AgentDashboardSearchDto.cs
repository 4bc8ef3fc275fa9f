/*
 * One row of the agent dashboard search results, joining a computer's identity, agent details and
 * online state with its last logged-on user.
 */
namespace SessionLimit.Model.DTOs.Web.Dashboard;

public class AgentDashboardSearchDto
{
    public long ComputerId { get; set; }
    public string? ComputerName { get; set; }
    public string? ComputerDomainName { get; set; }
    public string? OperatingSystem { get; set; }
    public string? AgentVersion { get; set; }
    /// <summary>
    /// A text label rather than a flag; its wording comes from the code that fills the row.
    /// </summary>
    public string? OnlineOfflineInfo { get; set; }
    public string? IpAddress { get; set; }
    public DateTime? LastCommunicationDate { get; set; }
    public string? LastLoggedUserName { get; set; }
    public string? LastLoggedUserDomainName { get; set; }
    public DateTime? LastLogon { get; set; }
}
