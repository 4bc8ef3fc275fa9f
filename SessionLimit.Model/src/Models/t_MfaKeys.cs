/*
 * Entity storing a per-user secret key of up to 255 characters and a flag for whether it has been
 * used; each key belongs to exactly one user.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_MfaKeys: EntityBase
{
    [Required]
    public long UserId { get; set; }
    
    [Required]
    [StringLength(255)]
    public string SecretKey { get; set; }
    
    [Required]
    public bool IsUsed { get; set; }

    [ForeignKey("UserId")]
    [InverseProperty("MfaKeys")]
    public virtual t_Users User { get; set; }
}
