namespace SessionLimit.Model.Enums;

/// <summary>
/// Portal two-factor code states; the same scopes as MfaStatusTypeEnum (a sent code waits).
/// </summary>
public enum StatuScope : long
{
    MfaSent = MfaStatusTypeEnum.Waiting,
    Verified = MfaStatusTypeEnum.Success,
    Expired = MfaStatusTypeEnum.Expired
}
