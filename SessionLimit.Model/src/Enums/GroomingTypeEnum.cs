namespace SessionLimit.Model.Enums;

/// <summary>
/// GroomingTypeEnum sınıfı, Web Api bünyesindeki servislerin darboğaz etmemesi adına geçilen veritabanından
/// belirli periyot adına temizlenerek belirli konfigurasyonlar altında saklanıp saklanmayacağı bilgilerini taşıyan referans enum sınıfıdır.
/// </summary>
public enum GroomingTypeEnum
{
    /// <summary>
    /// Session is zero, so it is also the enum's default value.
    /// </summary>
    Session = 0,
}
