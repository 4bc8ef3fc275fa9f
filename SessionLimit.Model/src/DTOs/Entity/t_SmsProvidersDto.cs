/*
 * Stores an SMS provider's name and JSON configuration, and lists the MFA setups that use it.
 */
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_SmsProvidersDto: DtoBase
{
    /// <summary>
    /// Starts with an empty MFA collection.
    /// </summary>
    public t_SmsProvidersDto()
    {
        Mfas = new HashSet<t_MfasDto>();
    }

    [Required]
    [StringLength(255)]
    public string Name { get; set; }
    [Required]
    public string JSON { get; set; }

    public virtual ICollection<t_MfasDto> Mfas { get; set; }
}
