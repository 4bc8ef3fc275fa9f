using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// SMS provider settings stored as a JSON string; Mfas lists the MFA settings that use it.
/// </summary>
public class t_SmsProviders : EntityBase
{
    public t_SmsProviders()
    {
        Mfas = new HashSet<t_Mfas>();
    }

    [Required] [StringLength(255)] public string Name { get; set; }

    [Required] public string JSON { get; set; }

    [InverseProperty("SmsProvider")]
    public virtual ICollection<t_Mfas> Mfas { get; set; }
}
