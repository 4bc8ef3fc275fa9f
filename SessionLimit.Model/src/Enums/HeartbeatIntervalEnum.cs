namespace SessionLimit.Model.Enums;

/// <summary>
/// HeartbeatIntervalEnum sınıfı, Session Limit Agent'ların Web Api'a hangi aralıklarla haber vereceğinin
/// belirlenmesi için periyot aralıklarını sağlayan enum sınıfıdır.
/// </summary>
public enum HeartbeatIntervalEnum
{
    /// <summary>
    /// Dışarıdan Verilebilecek En Küçük Periyot
    /// </summary>
    Min = 30,

    /// <summary>
    /// Dışarıdan Verilebilecek En Büyük Periyot
    /// </summary>
    Max = 3600,
    
    /// <summary>
    /// Dışarıdan Verilmediği Durumda Varsayılan Periyot
    /// </summary>
    Default = 60,
}
