using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.Enums;

/// <summary>
/// MfaOptionsEnum sınıfı, Session Limit uygulamalarında mfa doğrulamasının hangi kanaldan yapılabileceği hakkında bilgiler
/// sunan referans enum sınıfıdır.
/// </summary>
public enum MfaOptionsEnum
{
    /// <summary>
    /// Sms Kanalı
    /// </summary>
    [Description(nameof(Sms))]
    [Display(Name = nameof(Sms))]
    Sms = 10001,
    
    /// <summary>
    /// Authenticatior Kanalı
    /// </summary>
    [Description(nameof(Authenticatior))]
    [Display(Name = nameof(Authenticatior))]
    Authenticatior = 10002
}
