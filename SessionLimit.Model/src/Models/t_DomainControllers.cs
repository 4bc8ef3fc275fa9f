/*
 * Entity naming a domain controller by name and object GUID, with the events that reference it
 * reachable through the nullable Events collection.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_DomainControllers : EntityBase
{
    [Required]
    public string Name { get; set; }
    
    public Guid ObjectGuid { get; set; }
    
    [InverseProperty("DomainControllers")]
    public virtual ICollection<t_Events>? Events { get; set; }
}
