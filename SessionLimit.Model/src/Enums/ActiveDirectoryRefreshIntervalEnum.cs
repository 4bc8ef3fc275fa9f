namespace SessionLimit.Model.Enums;

/// <summary>
/// ActiveDirectoryRefreshIntervalEnum class, Session Limit Web api, web api LDAP tarafından doldurulup güncellenen data'ların
/// periyodik sorgulanmasını sağlayan sınıfın sorgulama aralıklarının belirlenmesini sağlayan enum sınıfıdır.
/// </summary>
public enum ActiveDirectoryRefreshIntervalEnum
{
    /// <summary>
    /// Dışarıdan Verilebilecek En Küçük Periyot
    /// </summary>
    Min = 900,
    
    /// <summary>
    /// Dışarıdan Verilebilecek En Büyük Periyot
    /// </summary>
    Max = 86400,
    
    /// <summary>
    /// Dışarıdan Verilmediği Durumda Varsayılan Periyot
    /// </summary>
    Default = 3600
}
