/*
 * Join entity tying a directory object to a user and/or a computer. Both target keys are nullable,
 * and each navigation names its inverse ADObjectMaps collection so the model binds each pair.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_ADObjectMaps : EntityBase
{
    [Required]
    public long ADObjectId { get; set; }
    public long? UserId { get; set; }
    public long? ComputerId { get; set; }

    [ForeignKey("ADObjectId")]
    [InverseProperty("ADObjectMaps")]
    public virtual t_ADObjects ADObject { get; set; }
    [ForeignKey("ComputerId")]
    [InverseProperty("ADObjectMaps")]
    public virtual t_Computers Computer { get; set; }
    [ForeignKey("UserId")]
    [InverseProperty("ADObjectMaps")]
    public virtual t_Users User { get; set; }
}
