/*
 * Join entity applying a policy to a computer or a directory object, with its own remote and
 * interactive limit switches. PolicyId is required, the two target keys are nullable, and each
 * navigation binds to the PolicyComputerMaps collection on its target.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_PolicyComputerMaps:EntityBase
{
    [Required]
    public long PolicyId { get; set; }
    
    public long? ComputerId { get; set; }
    
    public long? ADObjectId { get; set; }
    
    [Required]
    public bool RemoteLimitEnabled { get; set; }
    
    [Required]
    public bool InteractiveLimitEnabled { get; set; }

    [ForeignKey("ADObjectId")]
    [InverseProperty("PolicyComputerMaps")]
    public virtual t_ADObjects ADObject { get; set; }

    [ForeignKey("ComputerId")]
    [InverseProperty("PolicyComputerMaps")]
    public virtual t_Computers Computer { get; set; }

    [ForeignKey("PolicyId")]
    [InverseProperty("PolicyComputerMaps")]
    public virtual t_Policies Policy { get; set; }
}
