namespace SessionLimit.Model.Enums;

/// <summary>
/// Action types, the 500 scope block (ParentScopeEnum.ActionType), stored as
/// t_Actions.ActionTypeScopeId: the commands ActionsService queues for the agent.
/// </summary>
public enum ActionTypeScope : long
{
    ForcedSignOut = 5001,
    Restart = 5002,
    ShutDown = 5003,
    Message = 5004,
    RestartAgentService = 5005
}
