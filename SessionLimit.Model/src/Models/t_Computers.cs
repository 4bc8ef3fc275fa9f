/*
 * Entity for a domain computer that combines directory attributes (GUID, SID, account name,
 * distinguished name, AD enabled/deleted values) with data such as IP address, operating system,
 * agent version and last heartbeat. It belongs to one required domain and may reference the user
 * who last logged on. The constructor fills all six dependent collections with empty HashSets, so
 * a new computer can collect actions, sessions, logs, validations and maps before it is saved.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Common.Attribute;
using SessionLimit.Model.Models.Base;
using ValidationAttribute = System.ComponentModel.DataAnnotations.ValidationAttribute;

namespace SessionLimit.Model.Models;

public class t_Computers : EntityBase
{
    public t_Computers()
    {
        ADObjectMaps = new HashSet<t_ADObjectMaps>();
        Actions = new HashSet<t_Actions>();
        ActivityDeniedLogs = new HashSet<t_ActivityDeniedLogs>();
        PolicyComputerMaps = new HashSet<t_PolicyComputerMaps>();
        Sessions = new HashSet<t_Sessions>();
        MfaValidations = new HashSet<t_MfaValidations>();
    }

    [Required] public long DomainId { get; set; }
    
    [RequiredGuid] public Guid ObjectGUID { get; set; }
    
    /// <summary>
    /// Required and capped at 50 characters each, so a missing or longer SID, account name or name
    /// fails validation.
    /// </summary>
    [Required] [StringLength(50)] public string ObjectSid { get; set; }
    
    [Required] [StringLength(50)] public string SamAccountName { get; set; }
    
    [Required] [StringLength(50)] public string Name { get; set; }
    
    [StringLength(2048)] public string? DistinguishedName { get; set; }
    
    [StringLength(250)] public string? Description { get; set; }
    
    [StringLength(20)] public string? IpAddress { get; set; }
    
    public DateTime? LastLogonTimestamp { get; set; }
    
    public DateTime? LastLogon { get; set; }
    
    public DateTime? PwdLastSet { get; set; }
    
    public DateTime? LastHeartBeat { get; set; }
    
    public int? IsADEnabled { get; set; }
    
    public int? IsADDeleted { get; set; }
    
    [StringLength(50)] public string? ComputerUId { get; set; }

    [StringLength(255)]
    public string OperatingSystem { get; set; }
    
    [StringLength(255)]
    public string? AgentVersion { get; set; }
    
    /// <summary>
    /// Required and non-nullable, so every computer row carries a sync timestamp; a new object
    /// holds DateTime.MinValue until one is set.
    /// </summary>
    [Required]
    public DateTime LastADSyncTime { get; set; }
    public long? LastLogonUserId { get; set; }

    [ForeignKey("DomainId")]
    [InverseProperty("Computers")]
    public virtual t_Domains Domain { get; set; }

    /// <summary>
    /// Optional link to t_Users; its inverse is the Computers collection on t_Users.
    /// </summary>
    [ForeignKey("LastLogonUserId")]
    [InverseProperty("Computers")]
    public virtual t_Users LastLogonUser { get; set; }

    [InverseProperty("Computer")]
    public virtual ICollection<t_ADObjectMaps> ADObjectMaps { get; set; }
    
    [InverseProperty("Computer")]
    public virtual ICollection<t_Actions> Actions { get; set; }
    
    [InverseProperty("Computer")]
    public virtual ICollection<t_ActivityDeniedLogs> ActivityDeniedLogs { get; set; }
    
    [InverseProperty("Computer")]
    public virtual ICollection<t_PolicyComputerMaps> PolicyComputerMaps { get; set; }
    
    [InverseProperty("Computer")]
    public virtual ICollection<t_Sessions> Sessions { get; set; }
    
    [InverseProperty("Computer")]
    public virtual ICollection<t_MfaValidations> MfaValidations { get; set; }
}
