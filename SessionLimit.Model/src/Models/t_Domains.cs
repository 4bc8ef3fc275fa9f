/*
 * Entity for an Active Directory domain. It holds the domain's identity (GUID, SID, NetBIOS,
 * FQDN), an optional user name and password, port, TLS choice and MobileAttribute. It also links
 * the computers, sessions, users and directory objects that belong to the domain.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Common.Attribute;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_Domains : EntityBase
{
    public t_Domains()
    {
        Computers = new HashSet<t_Computers>();
        Sessions = new HashSet<t_Sessions>();
        Users = new HashSet<t_Users>();
    }
    
    [RequiredGuid] public Guid ObjectGUID { get; set; }
    
    [Required]
    [StringLength(256)]
    public string ObjectSID { get; set; }
    
    /// <summary>
    /// NetBIOS domain names are limited to 15 characters, which this length matches.
    /// </summary>
    [Required]
    [StringLength(15)]
    public string NetBIOS { get; set; }
    
    [Required]
    [StringLength(256)]
    public string FQDN { get; set; }
    
    [StringLength(256)]
    public string? UserName { get; set; }
    
    [StringLength(256)]
    public string? Password { get; set; }
    
    public int Port { get; set; }
    
    /// <summary>
    /// Declared as bool? but marked Required, so validation rejects null and the mapped column is
    /// non-nullable.
    /// </summary>
    [Required]
    public bool? TLS { get; set; }
    
    public bool AdAuthentication { get; set; }
    
    [StringLength(50)]
    public string? MobileAttribute { get; set; }

    [InverseProperty("Domain")]
    public virtual ICollection<t_Computers> Computers { get; set; }

    [InverseProperty("Domain")]
    public virtual ICollection<t_Sessions> Sessions { get; set; }
    
    [InverseProperty("Domain")]
    public virtual ICollection<t_Users> Users { get; set; }
    
    [InverseProperty("Domain")]
    public virtual ICollection<t_ADObjects> ADObjects { get; set; }
}
