namespace SessionLimit.Model.Enums;

/// <summary>
/// SyslogFacilityEnum sınıfı, Syslog' ile iletişime geçtiğimizde iletilen logların hangi kaynaktan geldiğini etiketlemek
/// amacıyla referans aldığımız enum sınıfıdır.
/// </summary>
public enum SyslogFacilityEnum
{
    /// <summary>
    /// Kernel loglaması, Sistem seviyesi loglar
    /// </summary>
    Kernel = 0,
    
    /// <summary>
    /// User Level, Uygulama seviyesi loglar
    /// </summary>
    User = 1,
    
    /// <summary>
    /// Mail Level, Eposta seviyesi loglar
    /// </summary>
    Mail = 2,
    
    /// <summary>
    /// Daemon Level, Servis seviyesi loglar
    /// </summary>
    Daemon = 3,
    
    /// <summary>
    /// Authentication Level, Login İşlemleri
    /// </summary>
    Auth = 4,
    
    /// <summary>
    /// Syslog Level
    /// </summary>
    Syslog = 5,
    
    /// <summary>
    /// Yazıcı Seviyesi Kayıtlar
    /// </summary>
    Lpr = 6,
    
    /// <summary>
    /// Ağ haberleri alt sistemi
    /// </summary>
    News = 7,
    
    /// <summary>
    /// UUCP alt sistemi
    /// </summary>
    UUCP = 8,
    
    /// <summary>
    /// Scheduled tasks
    /// </summary>
    Cron = 9,
    
    /// <summary>
    /// Local Log
    /// </summary>
    Local0 = 16,
    
    /// <summary>
    /// Local1 to Local7 continue the numbering up to 23, with no gaps, each one more than the last.
    /// A sender combines the facility with a SyslogLevelEnum severity into the syslog priority as
    /// facility times 8 plus severity, so these numbers go out on the wire unchanged. For example,
    /// Local0 (16) with Warning (4) gives 132.
    /// </summary>
    Local1 = 17,
    
    Local2 = 18,
    
    Local3 = 19,
    
    Local4 = 20,
    
    Local5 = 21,
    
    Local6 = 22,
    
    Local7 = 23
}
