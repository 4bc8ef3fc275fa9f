/*
 * Assigns a policy to a user or to a directory object, with an optional protection flag.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_PolicyUserMapsDto : DtoBase
{
    [Required]
    public long PolicyId { get; set; }
    /// <summary>
    /// Both targets are nullable, so nothing here forces exactly one of them to be set.
    /// </summary>
    public long? UserId { get; set; }
    public long? ADObjectId { get; set; }
    public bool? IsProtected { get; set; }

    public t_PoliciesDto Policy { get; set; }
    public t_UsersDto User { get; set; }
    public t_ADObjectsDto ADObject { get; set; }
}
