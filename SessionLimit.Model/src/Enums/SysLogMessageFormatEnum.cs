namespace SessionLimit.Model.Enums;

/// <summary>
/// SysLogMessageFormatEnum sınıfı, Syslog' ile iletişim kurmak istediğimizde hangi message formatta bu aktarımı gerçekleştireceğimizi belirten referans enum sınıfıdır.
/// </summary>
public enum SysLogMessageFormatEnum
{
    /// <summary>
    /// Codes sit in the 14000 block of ParentScopeEnum.SysLogMessageFormat; SyslogMessageType uses
    /// 0 and 1 for the same two formats.
    /// </summary>
    RFC3164 = 14001,
    
    RFC5424 = 14002
}
