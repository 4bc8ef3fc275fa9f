using System.ComponentModel.DataAnnotations.Schema;
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// Portal role; ObjectGUID is the permission GUID carried in the role claims.
/// </summary>
public class t_Roles : EntityBase
{
    public t_Roles()
    {
        RoleMaps = new HashSet<t_RoleMaps>();
    }

    public Guid ObjectGUID { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    [InverseProperty("Role")]
    public virtual ICollection<t_RoleMaps> RoleMaps { get; set; }
}
