namespace SessionLimit.Model.Enums;

/// <summary>
/// MissingHeartbeatCountEnum sınıfı, Session Limit agent'ları tarafından web api'ye gönderilen heartbeat bilgilerinin belirlenen süreler çerçevesinde gönderilip gönderilmediğinin
/// ve kaç kez gönderilmediğinin tutulması adına referans olarak belirlediğimiz enum sınıfıdır.
/// </summary>
public enum MissingHeartbeatCountEnum
{
    /// <summary>
    /// Dışarıdan Verilebilecek En Küçük Sayı
    /// </summary>
    Min = 1,

    /// <summary>
    /// Dışarıdan Verilebilecek En Büyük Sayı
    /// </summary>
    Max = 5,
    
    /// <summary>
    /// Dışarıdan Verilmediği Durumda Varsayılan Sayı
    /// </summary>
    Default = 3,
}
