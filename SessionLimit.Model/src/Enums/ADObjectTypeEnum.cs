using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.Enums;

/// <summary>
/// ADObjectTypeEnum sınıfı, Polciy'larda kullanılan ad ObjectTypelerini tutan enum sınıfıdır.
/// </summary>
public enum ADObjectTypeEnum
{
    /// <summary>
    /// Grup
    /// </summary>
    [Description(nameof(Group))]
    [Display(Name = nameof(Group))]
    Group = 7001,

    /// <summary>
    /// Organizasyon
    /// </summary>
    [Description("Organisational Unit")]
    [Display(Name = nameof(OrganisationalUnit))]
    OrganisationalUnit = 7002,

    /// <summary>
    /// Kullanıcı
    /// </summary>
    [Description(nameof(User))]
    [Display(Name = nameof(User))]
    User = 7003,

    /// <summary>
    /// Bilgisayar
    /// </summary>
    [Description(nameof(Computer))]
    [Display(Name = nameof(Computer))]
    Computer = 7004
}
