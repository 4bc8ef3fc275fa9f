namespace SessionLimit.Model.Enums;

/// <summary>
/// MFAMaxAttemptEnum sınıfı, Session Limit Web api bünyesindeki MFA için maksimun hak tanınan deneme değerlerinin belirlenmesini sağlayan enum sınıfıdır.
/// </summary>
public enum MFAMaxAttemptEnum : short
{
    /// <summary>
    /// Minumun MFA Azami Deneme Hakkı
    /// </summary>
    Min = 2,
    
    /// <summary>
    /// Maksimum MFA Azami Deneme Hakkı
    /// </summary>
    Max = 5,
    
    /// <summary>
    /// Default MFA Azami Deneme Hakkı
    /// </summary>
    Default = 3,
}
