using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.Enums;

/// <summary>
/// ActionStatusEnum sınıfı, SessionLimit bünyesindeki operasyonların durumu hakkında ilgili Enum objesini üreten Enum sınıfıdır.
/// </summary>
public enum ActionStatusEnum
{
    /// <summary>
    /// Bekliyor
    /// </summary>
    [Description(nameof(Waiting))]
    [Display(Name = nameof(Waiting))]
    Waiting = 6001,

    /// <summary>
    /// Gönderildi
    /// </summary>
    [Description(nameof(Sent))]
    [Display(Name = nameof(Sent))]
    Sent = 6002,

    /// <summary>
    /// Tamamlandı
    /// </summary>
    [Description(nameof(Completed))]
    [Display(Name = nameof(Completed))]
    Completed = 6003
}
