/*
 * Describes one action sent back to an agent, naming the target Windows session by both its
 * numeric id and its GUID, along with the user SID, a message and an owner.
 */
using SessionLimit.Model.DTOs.Base;
using SessionLimit.Model.DTOs.Entity;
using System;

namespace SessionLimit.Model.DTOs.Agent.Response;

public class AgentActionsResponseDto 
{
    public long ActionId { get; set; }
    public long ActionTypeScopeId { get; set; }
    public int WinSessionId { get; set; }
    public Guid SessionGUID { get; set; }
    public string UserSID { get; set; }
    public string Message { get; set; }
    public string TransactionOwner { get; set; }
}
