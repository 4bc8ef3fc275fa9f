using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.Enums;

/// <summary>
/// TFALogonOptionTypesEnum sınıfı, Session Limit'de mfa doğrulamasının hangi zaman ilkelerine göre işleyeceğini belirten referans objesidir.
/// </summary>
public enum TFALogonOptionTypesEnum
{
    /// <summary>
    /// None Mfa
    /// </summary>
    [Display(Name = nameof(None))]
    None = 0,

    /// <summary>
    /// Her oturum açmada MFA Kontrolu yapılır.
    /// </summary>
    [Display(Name = "Every Logon")]
    EveryLogon = 1,

    /// <summary>
    /// Günde bir kez kullanıcının ilk oturum açtığı anda MFA kodu gönderimi yapılır.
    /// </summary>
    [Display(Name = "First Logon Of Day")]
    FirstLogonOfDay = 2,

    /// <summary>
    /// Başka bir pc den oturum açıldığı takdirde MFA tetiklenir.
    /// </summary>
    [Display(Name = "Logon From New Machine")]
    LogonFromNewMachine = 3,

    /// <summary>
    /// X Günde bir MFA kontrolü yapılır.
    /// </summary>
    [Display(Name = "Every X Day")]
    DayInterval = 4
}
