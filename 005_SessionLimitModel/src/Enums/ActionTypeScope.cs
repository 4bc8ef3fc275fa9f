namespace SessionLimit.Model.Enums;

/// <summary>
/// Action types, the 500 scope block (ParentScopeEnum.ActionType), stored as
/// t_Actions.ActionTypeScopeId. 5001 is the logoff that ActionsService also sends.
/// </summary>
public enum ActionTypeScope : long
{
    ForcedSignOut = 5001
}
