namespace SessionLimit.Model.Enums;

/// <summary>
/// SyslogMessageTypeEnum sınıfı, SessionLimit Portalında syslog mı yoksa event log mu göndereceğimizi belirlediğimiz enum sınıfıdır.
/// </summary>
public enum SyslogMessageTypeEnum
{
    /// <summary>
    /// SessionLimit Event Logları SysLog olarak gönderilir.
    /// </summary>
    Syslog = 1,

    /// <summary>
    /// SessionLimit Event Logları Event Log olarak gönderilir.
    /// </summary>
    EventLog = 2,
}
