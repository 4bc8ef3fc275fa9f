namespace SessionLimit.Model.Enums;

/// <summary>
/// ParentScopeEnum sınıfı, Session Limit Uygulaması bünyesindeki scope referans verilerini oluşturan enum sınıfıdır.
/// </summary>
public enum ParentScopeEnum : long
{
    /// <summary>
    /// Each parent code is the base of its child block, for example ActionStatus 600 holds 6001 to
    /// 6003, and LoginFailureReason 17000 holds 17001 to 17009.
    /// </summary>
    EventType = 100,

    AccessDeniedType = 400,

    ActionType = 500,

    ActionStatus = 600,

    ADObjectType = 700,

    LogonSecurityLevel = 800,

    MfaStatus = 900,

    MfaOptions = 10000,

    UserType = 11000,

    IPType = 12000,

    SysLogProtocol = 13000,

    SysLogMessageFormat = 14000,

    LicenseType = 15000,

    SysEventLogType = 16000,

    LoginFailureReason = 17000,

    Language = 18000,

    CacheType = 19000
}
