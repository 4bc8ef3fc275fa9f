/*
 * Assigns a policy to a single computer or to a directory object, with remote and interactive
 * limit switches for that assignment.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_PolicyComputerMapsDto : DtoBase
{
    [Required]
    public long PoliciyId { get; set; }
    /// <summary>
    /// Both targets are nullable, so nothing here forces exactly one of them to be set.
    /// </summary>
    public long? ComputerId { get; set; }
    public long? ADObjectId { get; set; }
    public bool RemoteLimitEnabled { get; set; }
    public bool InteractiveLimitEnabled { get; set; }

    public t_ADObjectsDto ADObject { get; set; }
    public t_ComputersDto Computer { get; set; }
    public t_PoliciesDto Policy { get; set; }
}
