/*
 * Gives each Windows session activity a long number, which matches the long UserActivity field of
 * SessionPolicyDto. Each member has a Turkish Description label and a Display name equal to the
 * member name. The thousands digit groups the values: 1000s are local sessions, 2000s are remote
 * sessions, and 3000s are activities tied to a service start or an unexpected power loss.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.Enums;

/// <summary>
/// UserActivityEnum sınıfı SessionLimit agent'larında windows eventlarından düşürülen activity'lerin ayrıştırılarak anlamlı bir hale getirilmesi
/// ve session orahmanı içerisindeki herbir sessionda eventlar arası state bilgilerinin taşınması amacıyla kullanılan enum sınıfıdır.
/// </summary>
public enum UserActivityEnum : long
{
    /// <summary>
    /// In the 1000 and 2000 blocks the last digit gives the action (0 logon, 1 unlock, 2 lock, 3
    /// logoff), so RemoteLock is 2002. Members are declared out of numeric order.
    /// </summary>
    [Description("Yerel Oturum Açma")]
    [Display(Name = nameof(InteractiveLogon))]
    InteractiveLogon = 1000,

    [Description("Yerel Oturum Kapatma")]
    [Display(Name = nameof(InteractiveLogoff))]
    InteractiveLogoff = 1003,

    [Description("Yerel Oturum Kilitleme")]
    [Display(Name = nameof(InteractiveLock))]
    InteractiveLock = 1002,

    [Description("Yerel Oturum Kilit Açma")]
    [Display(Name = nameof(InteractiveUnlock))]
    InteractiveUnlock = 1001,
    
    [Description("Uzak Oturum Açma")]
    [Display(Name = nameof(RemoteLogon))]
    RemoteLogon = 2000,

    [Description("Uzak Oturum Kapatma")]
    [Display(Name = nameof(RemoteLogoff))]
    RemoteLogoff = 2003,

    [Description("Uzak Oturum Kilitleme")]
    [Display(Name = nameof(RemoteLock))]
    RemoteLock = 2002,

    [Description("Uzak Oturum Kilit Açma")]
    [Display(Name = nameof(RemoteUnlock))]
    RemoteUnlock = 2001,

    /// <summary>
    /// The 3000 block does not follow that digit pattern: local and remote entries alternate, with
    /// logons at 3000–3001 and logoffs at 3002–3003.
    /// </summary>
    [Description("Servis-Start Yerel Oturum Açma")]
    [Display(Name = nameof(ServiceStartInteractiveLogon))]
    ServiceStartInteractiveLogon = 3000,

    [Description("Servis-Start Uzak Oturum Açma")]
    [Display(Name = nameof(ServiceStartRemoteLogon))]
    ServiceStartRemoteLogon = 3001,

    [Description("Servis-Start Yerel Oturum Kapatma")]
    [Display(Name = nameof(ServiceStartInteractiveLogoff))]
    ServiceStartInteractiveLogoff = 3002,

    [Description("Servis-Start Uzak Oturum Kapatma")]
    [Display(Name = nameof(ServiceStartRemoteLogoff))]
    ServiceStartRemoteLogoff = 3003,

    [Description("Beklenmeyen Güç Kesintisi Uzak Oturum Kapatma")]
    [Display(Name = nameof(UnexpectedShutDownRemoteLogoff))]
    UnexpectedShutDownRemoteLogoff = 3004,

    [Description("Beklenmeyen Güç Kesintisi Yerel Oturum Kapatma")]
    [Display(Name = nameof(UnexpectedShutDownInteractiveLogoff))]
    UnexpectedShutDownInteractiveLogoff = 3005
}
