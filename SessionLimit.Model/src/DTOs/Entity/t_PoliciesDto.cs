/*
 * Defines a session-limit policy with remote and interactive limits, a switch for each, a
 * total-limit flag, a priority and an enable flag, plus the computer, user and address rules that
 * belong to it.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_PoliciesDto: DtoBase
{
    /// <summary>
    /// Collections start empty, so maps and address rules can be added without null checks.
    /// </summary>
    public t_PoliciesDto()
    {
        PolicyComputerMaps = new HashSet<t_PolicyComputerMapsDto>();
        PolicyUserMaps = new HashSet<t_PolicyUserMapsDto>();
        IPPolicies = new HashSet<t_IPPoliciesDto>();
    }

    [Required]
    [StringLength(50)]
    public string Name { get; set; }
    [StringLength(250)]
    public string Description { get; set; }
    [Required]
    public short RemoteLimit { get; set; }
    public bool RemoteLimitEnabled { get; set; }
    [Required]
    public short InteractiveLimit { get; set; }
    public bool InteractiveLimitEnabled { get; set; }
    [Required]
    public bool TotalLimit { get; set; }
    /// <summary>
    /// Nullable, so a policy may carry no priority.
    /// </summary>
    public int? PriorityOrder { get; set; }

    public bool EnableValue { get; set; }

    public ICollection<t_PolicyComputerMapsDto> PolicyComputerMaps { get; set; }
    public ICollection<t_PolicyUserMapsDto> PolicyUserMaps { get; set; }
    public virtual ICollection<t_IPPoliciesDto> IPPolicies { get; set; }
}
