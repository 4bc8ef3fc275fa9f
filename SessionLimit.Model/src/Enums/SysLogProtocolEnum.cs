namespace SessionLimit.Model.Enums;

/// <summary>
/// SysLogProtocolEnum sınıfı, Syslog' ile iletişim kurmak istediğimizde hangi protolde bu aktarımı gerçekleştireceğimizi belirten referans enum sınıfıdır.
/// </summary>
public enum SysLogProtocolEnum
{
    /// <summary>
    /// Bağlantı tabanlı, güvenilir aktarım
    /// </summary>
    TCP = 13001,
    
    /// <summary>
    /// Çok Hızlı aktarım gerçekleşirken paket bütünlüğü güvenliği düşüktür.
    /// </summary>
    UDP = 13002,
    
    /// <summary>
    /// Log alma sırasının bozulmaması gereken durumlarda, ağ problemleri gibi olasılıklarda bu protol kullanılmaktadır.
    /// </summary>
    RELP = 13003
}
