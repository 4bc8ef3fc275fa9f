namespace SessionLimit.Model.Enums;

/// <summary>
/// Values of the int soft-delete flag (EntityBase.IsDeleted).
/// </summary>
public enum IsDeleted
{
    False = 0,
    True = 1
}
