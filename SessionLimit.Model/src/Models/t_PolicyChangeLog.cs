/*
 * Entity logging a policy change with the policy id, policy name, domain NetBIOS name and user
 * name, without any foreign key navigation.
 */
using System.ComponentModel.DataAnnotations;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_PolicyChangeLog : EntityBase
{
    public long PolicyId { get; set; }
    
    [Required]
    public string PolicyName { get; set; }
    
    [Required]
    public string DomainNetBIOS { get; set; }
    
    [Required]
    public string Username { get; set; }
}
