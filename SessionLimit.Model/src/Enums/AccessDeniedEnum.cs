namespace SessionLimit.Model.Enums;

/// <summary>
/// Access-denied reasons, the 400 scope block (ParentScopeEnum.AccessDeniedType), stored as
/// t_ActivityDeniedLogs.ActivityTypeScopeId. Names that are logged under the same syslog category
/// share one scope, so the access-denied report of that scope lists them together: multi-logon
/// 4001 and computer restriction 4005 are the ids the report endpoints pass; 4006 for IP
/// restriction is chosen.
/// </summary>
public enum AccessDeniedEnum : long
{
    MaximumOpenSessionReached = 4001,
    RemoteLimitZero = MaximumOpenSessionReached,
    UserInOtherSessionsOpen = 4005,
    CannotLogin = UserInOtherSessionsOpen,
    IPIsNotAllowed = 4006,
    InteractiveSessionIPIncorrect = IPIsNotAllowed,
    UnDefined = 4000
}
