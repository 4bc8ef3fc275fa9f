using System.ComponentModel.DataAnnotations;
using SessionLimit.Common.Attribute;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// A named settings entry, keyed by one of the SettingsType GUIDs, whose body is raw JSON text.
/// </summary>
public class t_Settings : EntityBase
{
    [RequiredGuid] public Guid RowGUID { get; set; }

    [Required] [StringLength(50)] public string SettingsName { get; set; }

    [Required] public string JSON { get; set; }
}
