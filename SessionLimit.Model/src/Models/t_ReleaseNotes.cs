using System.ComponentModel.DataAnnotations;
using SessionLimit.Common.Attribute;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// Release note text of one product version in one culture.
/// </summary>
public class t_ReleaseNotes : EntityBase
{
    [RequiredGuid] public Guid RowGuid { get; set; }

    [Required] [StringLength(10)] public string ReleasedVersion { get; set; }

    [Required] [StringLength(10)] public string CultureName { get; set; }

    [Required] [StringLength(1024)] public string Description { get; set; }
}
