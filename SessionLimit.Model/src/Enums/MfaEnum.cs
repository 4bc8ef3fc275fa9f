namespace SessionLimit.Model.Enums;

/// <summary>
/// ActivityType is the access-denied scope written when a two-factor check fails; it sits in the
/// 400 block beside AccessDeniedEnum (chosen value).
/// </summary>
public enum MfaEnum : long
{
    ActivityType = 4002
}
