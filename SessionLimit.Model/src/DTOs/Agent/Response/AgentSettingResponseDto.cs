/*
 * Holds the agent configuration returned with a heartbeat: hidden and protected flags, a logon
 * security level, several heartbeat, timer and sync values, a language and an offline time.
 */
using SessionLimit.Model.DTOs.Base;
using SessionLimit.Model.Enums;

namespace SessionLimit.Model.DTOs.Agent.Response;
public class AgentSettingResponseDto 
{
    public bool IsHidden { get; set; }
    public bool IsProtected { get; set; }
    public LogonSecurityLevelEnum SecurityLevel { get; set; }
    public int MissingHeartbeat { get; set; }
    public int HeartbeatInterval { get; set; }
    public int LogoffTimer { get; set; }
    public int LogonUITimeout { get; set; }
    public int AdItemsSync { get; set; }
    public string Language { get; set; }
    public int OfflineTime { get; set; }
}
