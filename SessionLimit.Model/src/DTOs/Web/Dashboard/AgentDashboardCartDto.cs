/*
 * Totals for the agent dashboard cards: agents, computers, online and offline agents, and inactive
 * computer accounts.
 */
namespace SessionLimit.Model.DTOs.Web.Dashboard;

public class AgentDashboardCartDto
{
    public int TotalAgent { get; set; }
    public int TotalComputer {  get; set; }
    public int OnlineAgent { get; set; }
    public int OfflineAgent { get; set; }
    public int InactiveComputerAccount { get; set; }

}
