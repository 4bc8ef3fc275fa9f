namespace SessionLimit.Model.Enums;

/// <summary>
/// Two-factor validation states, the 900 scope block (ParentScopeEnum.MfaStatus), stored as
/// StatuScopeId of t_MfaValidations and t_PortalMfaValidations. MfaValidationsStateEnum and
/// StatuScope name the same scopes.
/// </summary>
public enum MfaStatusTypeEnum : long
{
    Waiting = 9001,
    Success = 9002,
    Cancel = 9003,
    Denied = 9004,
    Expired = 9005,
    LogonFinished = 9006
}
