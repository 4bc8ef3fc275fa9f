namespace SessionLimit.Model.Enums;

/// <summary>
/// SysEventLogParentEnum sınıfı, Session Limit SysLog'ları Id'lerini ayrıştırmak amacıyla kullanılan referans enum sınıfıdır.
/// </summary>
public enum SysEventLogParentEnum
{
    /// <summary>
    /// Parent codes are interleaved with SysEventLogChildEnum values in one 16000 range; adding a
    /// child must not reuse one of these numbers.
    /// </summary>
    LogLogonOperations = 16001,

    Log2FAOperations = 16007,

    LogPolicyOperations = 16010,

    LogRolOperations = 16014,

    LogServerSettings = 16017,

    LogLDAPSettings = 16020,

    LogEMailSettings = 16023,

    LogSMSSettings = 16026,

    LogSyslogSettings = 16029,

    LogPortal2FASettings = 16032,

    LogAgentSettings = 16035,

    LogPortalLogonOperations = 16038
}
