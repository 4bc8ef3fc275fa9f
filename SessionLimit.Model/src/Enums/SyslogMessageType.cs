namespace SessionLimit.Model.Enums;

/// <summary>
/// SyslogMessageType sınıfı, Syslog ile iletişime geçtiğimizde Haberleşmek istediğimiz kurum syslog formatı hangi standartlarda isteniyor 
/// uyumluluk nedeneyle bu sınıf kullanmaktayız.
/// </summary>
public enum SyslogMessageType
{
    /// <summary>
    /// Unlike SysLogMessageFormatEnum, these values are implicit, 0 and 1.
    /// </summary>
    Rfc3164,

    Rfc5424
}
