/*
 * Agent configuration: hidden and protected switches, a logon security level, heartbeat, logoff,
 * logon UI, sync and offline timings as ints, a language, and an IsValid flag.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class AgentSettingsDto
    {
        public bool IsHidden { get; set; }
        public bool IsProtected { get; set; }
        public Enums.LogonSecurityLevelEnum SecurityLevel { get; set; }
        public int HeartbeatInterval { get; set; }
        public int MissingHeartbeat { get; set; }
        public int LogoffTimer { get; set; }
        public int LogonUITimeout { get; set; }
        public int AdItemsSync { get; set; }
        public string Language { get; set; }
        public int OfflineTime { get; set; }
        public bool IsValid { get; set; }
    }
}
