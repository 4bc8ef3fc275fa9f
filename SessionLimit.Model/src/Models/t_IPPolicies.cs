/*
 * Entity attaching an IP rule to a policy. The rule type comes from t_Scopes, and the addresses
 * are given as start, end and subnet strings, with separate remote and interactive limit switches.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_IPPolicies : EntityBase
{
    [Required] public long PolicyId { get; set; }

    [Required] public long IPTypeScopeId { get; set; }

    [StringLength(20)] public string? IPRangeStart { get; set; }

    public string? IPSubnetRange { get; set; }

    public string? IPRangeEnd { get; set; }

    [Required] public bool RemoteLimitEnabled { get; set; }

    [Required] public bool InteractiveLimitEnabled { get; set; }

    [ForeignKey("PolicyId")]
    [InverseProperty("IPPolicies")]
    public virtual t_Policies Policy { get; set; }

    [ForeignKey("IPTypeScopeId")]
    [InverseProperty("IPPolicies")]
    public virtual t_Scopes IPTypeScope { get; set; }
}
