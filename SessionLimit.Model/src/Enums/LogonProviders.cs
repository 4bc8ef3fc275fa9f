namespace SessionLimit.Model.Enums;

/// <summary>
/// LogonProviders sınıfı Windows Logon Providerlarını göstermek için kullandığımız enum objesidir.
/// </summary>
public enum LogonProviders: uint
{
    /// <summary>
    /// Backed by uint; Default is 0, the enum's zero value.
    /// </summary>
    Default = 0x0,
    WinNT35 = 0x1,
    WinNT40 = 0x2,
    WinNT50 = 0x3,
}
