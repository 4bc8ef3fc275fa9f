/*
 * Attaches an address rule to a policy: a start address, an optional subnet or end value, an IP
 * type scope, and remote and interactive limit switches for this rule.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_IPPoliciesDto : DtoBase
{
    [Required]
    public long PolicyId { get; set; }
    [Required]
    public long IPTypeScopeId { get; set; }
    /// <summary>
    /// Only the start address is required and length-limited; the subnet and end values are
    /// unrestricted text.
    /// </summary>
    [Required]
    [StringLength(20)]
    public string IPRangeStart { get; set; }
    public string IPSubnetRange { get; set; }
    public string IPRangeEnd { get; set; }
    public bool RemoteLimitEnabled { get; set; }
    public bool InteractiveLimitEnabled { get; set; }

    public virtual t_PoliciesDto Policy { get; set; }
    public virtual t_ScopesDto IPTypeScope { get; set; }
}
