/*
 * Bundles a heartbeat reply: one agent settings object, a list of per-session verdicts and a list
 * of pending actions.
 */
using SessionLimit.Model.DTOs.Entity;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Agent.Response;

public class HeartBeatResponseDto
{
    /// <summary>
    /// Creates every member up front, so callers can fill in the settings or add to either list
    /// without null checks.
    /// </summary>
    public HeartBeatResponseDto()
    {
        AgentSetting = new AgentSettingResponseDto();
        HBMultiSessionList = new List<HBMultiSessionResponseDto>();
        AgentActionsList = new List<AgentActionsResponseDto>();
    }

    public AgentSettingResponseDto AgentSetting { get; set; }
    public List<HBMultiSessionResponseDto> HBMultiSessionList { get; set; }
    public List<AgentActionsResponseDto> AgentActionsList { get; set; }
}
