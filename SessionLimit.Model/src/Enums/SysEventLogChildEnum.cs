/*
 * Lists the child log categories of the 16000 SysEventLogType scope. Each value lies between its
 * SysEventLogParentEnum code and the next parent code, so the gaps in this sequence (16007, 16010,
 * 16014 and so on) are the parent codes themselves.
 */
namespace SessionLimit.Model.Enums;

/// <summary>
/// SysEventLogChildEnum sınıfı, Session Limit SysLog seviyelerini ayrıştırmak amacıyla kullanılan referans enum sınıfıdır.
/// </summary>
public enum SysEventLogChildEnum
{
    /// <summary>
    /// LogLogonOperations is 16001, so its children start here and run through 16006.
    /// </summary>
    LogSuccessLogonOperations = 16002,

    LogFailLogonOperations = 16003,

    LogMultilogonOperations = 16004,

    LogComputerRestrictionOperations = 16005,

    LogIPRestrictionOperations = 16006,

    LogSuccess2FAOperations = 16008,

    LogFail2FAOperations = 16009,

    LogAddPolicyOperations = 16011,

    LogChangePolicyOperations = 16012,

    LogDeletePolicyOperations = 16013,

    LogAddRolOperations = 16015,

    LogDeleteRolOperations = 16016,

    LogAddServerSettings = 16018,

    LogChangeServerSettings = 16019,

    LogAddLDAPSettings = 16021,

    LogChangeLDAPSettings = 16022,

    LogAddEMailSettings = 16024,

    LogChangeEMailSettings = 16025,

    LogAddSMSSettings = 16027,

    LogChangeSMSSettings = 16028,

    LogAddSyslogSettings = 16030,

    LogChangeSyslogSettings = 16031,

    LogAddPortal2FASettings = 16033,

    LogChangePortal2FASettings = 16034,

    LogAddAgentSettings = 16036,

    LogChangeAgentSettings = 16037,

    LogSuccessPortalLogonOperations = 16039,

    LogFailPortalLogonOperations = 16040,

    /// <summary>
    /// By that numbering rule, these last three fall after LogPortalLogonOperations (16038), not in
    /// the 16001 block.
    /// </summary>
    LogLockLogonOperations = 16041,

    LogUnlockLogonOperations = 16042,

    LogLogoffLogonOperations = 16043
}
