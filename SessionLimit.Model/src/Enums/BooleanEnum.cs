namespace SessionLimit.Model.Enums;

/// <summary>
/// Int flag values: Passive is 0 (used for IsDeleted = not deleted), Positive is 1.
/// </summary>
public enum BooleanEnum
{
    Passive = 0,
    Positive = 1
}
