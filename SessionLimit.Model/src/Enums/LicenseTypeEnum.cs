namespace SessionLimit.Model.Enums;

/// <summary>
/// LicenseTypeEnum sınıfı, Session Limit Web Api bünyesindeki lisans doğrulamasının online offline lisans türlerine uygun yapılmasını sağlayan referans enum sınıfıdır.
/// </summary>
public enum LicenseTypeEnum
{
    /// <summary>
    /// Codes sit in the 15000 block of ParentScopeEnum.LicenseType.
    /// </summary>
    Online = 15001,

    Offline = 15002
}
