/*
 * Links an MFA configuration to a user or to a directory object, both held as optional keys.
 */
using SessionLimit.Common.Attribute;
using SessionLimit.Model.DTOs.Base;
using SessionLimit.Model.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace SessionLimit.Model.DTOs.Entity;

public class t_MfaMapsDto : DtoBase
{
    [Required]
    public long MfaId { get; set; }
    /// <summary>
    /// Neither UserId nor ADObjectId is enforced, so a row may name one, both or neither.
    /// </summary>
    public long? UserId { get; set; }
    public long? ADObjectId { get; set; }

    public virtual t_ADObjectsDto ADObject { get; set; }
    public virtual t_MfasDto Mfa { get; set; }
    public virtual t_UsersDto User { get; set; }
}
