/*
 * Entity for one activity event, tied to a required session and activity type scope and optionally
 * to a domain controller. It carries IP, subnet, idle time, a hash and a syslog flag.
 * Denied-activity logs point back to an event through ActivityDeniedLogs, which the constructor
 * starts as an empty set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_Events : EntityBase
{
    public t_Events()
    {
        ActivityDeniedLogs = new HashSet<t_ActivityDeniedLogs>();
    }
    
    [Required]
    public long ActivityTypeScopeId { get; set; }
    
    [Required]
    public long SessionId { get; set; }

    public long? DomainControllerId { get; set; }
    
    [StringLength(20)]
    public string? IPAddress { get; set; }
    
    /// <summary>
    /// Defaults to zero, so a new event records no idle time unless it is set.
    /// </summary>
    public long IdleTime { get; set; } = 0;

    /// <summary>
    /// 18 characters is enough for an IPv4 address with a /nn prefix.
    /// </summary>
    [StringLength(18)] public string? Subnet { get; set; }

    [StringLength(256)] public string? EventHash { get; set; }
    
    public bool? SyslogSent { get; set; }
    
    public bool IsRemote { get; set; }

    [ForeignKey("ActivityTypeScopeId")]
    [InverseProperty("Events")]
    public virtual t_Scopes ActivityTypeScope { get; set; }
    
    [ForeignKey("SessionId")]
    [InverseProperty("Events")]
    public virtual t_Sessions Session { get; set; }
    
    [ForeignKey("DomainControllerId")]
    [InverseProperty("Events")]
    public virtual t_DomainControllers? DomainControllers { get; set; }
    
    [InverseProperty("Event")]
    public virtual ICollection<t_ActivityDeniedLogs> ActivityDeniedLogs { get; set; }
}
