namespace SessionLimit.Model.Enums;

/// <summary>
/// Two-factor validation states, the 900 scope block (ParentScopeEnum.MfaStatus), stored as
/// StatuScopeId of t_MfaValidations and t_PortalMfaValidations. MfaValidationsStateEnum and
/// StatuScope name the same scopes.
/// </summary>
public enum MfaStatusTypeEnum : long
{
    Waiting = 901,
    Success = 902,
    Cancel = 903,
    Denied = 904,
    Expired = 905,
    LogonFinished = 906
}
