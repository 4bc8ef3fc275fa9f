namespace SessionLimit.Model.Enums;

/// <summary>
/// Agent two-factor validation states; the same scopes as MfaStatusTypeEnum.
/// </summary>
public enum MfaValidationsStateEnum : long
{
    Waiting = MfaStatusTypeEnum.Waiting,
    Success = MfaStatusTypeEnum.Success,
    Denied = MfaStatusTypeEnum.Denied,
    Expired = MfaStatusTypeEnum.Expired
}
