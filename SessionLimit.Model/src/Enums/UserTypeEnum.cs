using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.Enums;

/// <summary>
/// UserTypeEnum sınıfı, Session Limit policylarında kullanıcı tipi belirlemek.
/// </summary>
public enum UserTypeEnum
{
    /// <summary>
    /// Kullanıcı tipi belirtilmemiş.
    /// </summary>
    [Description(nameof(None))]
    [Display(Name = nameof(None))]
    None = 11001,

    /// <summary>
    /// Korunmayan kullanıcılar.
    /// </summary>
    [Description(nameof(Unprotected))]
    [Display(Name = nameof(Unprotected))]
    Unprotected = 11002,

    /// <summary>
    /// Korunan kullanıcılar.
    /// </summary>
    [Description(nameof(Protected))]
    [Display(Name = nameof(Protected))]
    Protected = 11003
}
