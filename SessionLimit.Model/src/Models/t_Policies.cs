/*
 * Entity for a policy holding separate remote and interactive limits, each with its own enable
 * switch, plus an optional priority order and an overall enable flag. Computers, users and IP
 * rules attach through the three map collections, which the constructor starts empty.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_Policies : EntityBase
{
    public t_Policies()
    {
        PolicyComputerMaps = new HashSet<t_PolicyComputerMaps>();
        PolicyUserMaps = new HashSet<t_PolicyUserMaps>();
        IPPolicies = new HashSet<t_IPPolicies>();
    }
    
    [Required]
    [StringLength(50)]
    public string Name { get; set; }
    
    [StringLength(250)]
    public string? Description { get; set; }

    /// <summary>
    /// Stored as short, so each limit can hold values up to 32767.
    /// </summary>
    [Required] public short RemoteLimit { get; set; }

    [Required] public bool RemoteLimitEnabled { get; set; }

    [Required] public short InteractiveLimit { get; set; }

    [Required] public bool InteractiveLimitEnabled { get; set; }
    public int? PriorityOrder { get; set; }
    
    public bool EnableValue { get; set; } = false;

    [InverseProperty("Policy")]
    public virtual ICollection<t_PolicyComputerMaps> PolicyComputerMaps { get; set; }

    [InverseProperty("Policy")]
    public virtual ICollection<t_PolicyUserMaps> PolicyUserMaps { get; set; }

    [InverseProperty("Policy")]
    public virtual ICollection<t_IPPolicies> IPPolicies { get; set; }
}
