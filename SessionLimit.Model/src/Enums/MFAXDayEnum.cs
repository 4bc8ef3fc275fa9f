namespace SessionLimit.Model.Enums;

/// <summary>
/// MFAXDayEnum sınıfı, Session Limit Web api bünyesindeki MFA Xday Selection'da hangi günlerde belirleyeceği günlerin limitlerini göstermek adına
/// referans olarak belirlediğimiz enum sınıfıdır.
/// </summary>
public enum MFAXDayEnum : short
{
    /// <summary>
    /// Minumun X Günü
    /// </summary>
    Min = 2,

    /// <summary>
    /// Maksimum X Günü
    /// </summary>
    Max = 84,
    
    /// <summary>
    /// Default X Günü
    /// </summary>
    Default = 14,
}
