/*
 * Figures for the main dashboard: login totals, daily series of denied and successful logons over
 * seven days, agent counts, and counts of protected users, groups and OUs.
 */
namespace SessionLimit.Model.DTOs.Web.Dashboard;

public class DashboardCartDto
{

    public int InteractiveLoginCount { get; set; }
    public int RemoteLoginCount { get; set; }
    /// <summary>
    /// Each series is a list of date and count pairs; these lists have no default and stay null
    /// unless set.
    /// </summary>
    public List<DateCountDto> Last7DaysMultiLogonAccessDeniedCount { get; set; }
    public List<DateCountDto> Last7DaysComputerRestrictionAccessDeniedCount { get; set; }
    public List<DateCountDto> Last7DaysMFALogonAccessDeniedCount {  get; set; }
    public List<DateCountDto> Last7DaysIPRestrictionAccessDeniedCount { get; set; }
    public List<DateCountDto> Last7DaysInteractiveLogonCount { get; set; }
    public List<DateCountDto> Last7DaysRemoteLogonCount { get; set; }
    public int OnlineAgentCount { get; set; }
    public int OfflineAgentCount { get; set; }
    public int ProtectedUserCount { get; set; }
    public int UnprotectedUserCount { get; set; }
    public int ProtectedGroupCount { get; set; }
    public int ProtectedOUCount { get; set; }
}

/// <summary>
/// One point of a daily series: a date and the count for it.
/// </summary>
public class DateCountDto
{
    public DateTime Date { get; set; }
    public int Count { get; set; }
}
