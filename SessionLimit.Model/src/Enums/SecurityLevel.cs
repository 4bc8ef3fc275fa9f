namespace SessionLimit.Model.Enums;

/// <summary>
/// SecurityLevel sınıfı, Session Limit bünyesinde oturum açma güvenlik seviyesinin sınırlarını
/// referans olarak belirlediğimiz enum sınıfıdır.
/// </summary>
public enum SecurityLevel
{
    /// <summary>
    /// Dışarıdan Verilebilecek En Küçük Güvenlik Seviyesi
    /// </summary>
    Min = (int)LogonSecurityLevelEnum.LessSecure,

    /// <summary>
    /// Dışarıdan Verilebilecek En Büyük Güvenlik Seviyesi
    /// </summary>
    Max = (int)LogonSecurityLevelEnum.MoreSecure,
    
    /// <summary>
    /// Dışarıdan Verilmediği Durumda Varsayılan Güvenlik Seviyesi
    /// </summary>
    Default = (int)LogonSecurityLevelEnum.LessSecure,
}
