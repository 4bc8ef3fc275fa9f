/*
 * One session row for the dashboard: the user, the computer and IP they logged on from, the
 * session start, the last heartbeat and the last event name.
 */
namespace SessionLimit.Model.DTOs.Web.Dashboard
{
    public class DasboardSessionDto
    {
        public long UserId {  get; set; }       
        public string? Username { get; set; }
        public string? ComputerName { get; set; }
        public string? LogonComputerIp { get; set; }
        public DateTime? SessionStart { get;set; }
        public DateTime? LastHeartBeat { get; set; }
        public string? LastEventName { get; set; }
    }
}
