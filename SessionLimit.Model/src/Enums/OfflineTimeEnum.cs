namespace SessionLimit.Model.Enums;

/// <summary>
/// OfflineTimeEnum sınıfı, Session Limit bünyesinde çevrimdışı kalma süresinin sınırlarını
/// referans olarak belirlediğimiz enum sınıfıdır.
/// </summary>
public enum OfflineTimeEnum
{
    /// <summary>
    /// Dışarıdan Verilebilecek En Küçük Periyot
    /// </summary>
    Min = 0,

    /// <summary>
    /// Dışarıdan Verilebilecek En Büyük Periyot
    /// </summary>
    Max = 86400,
    
    /// <summary>
    /// Dışarıdan Verilmediği Durumda Varsayılan Periyot
    /// </summary>
    Default = 1200,
}
