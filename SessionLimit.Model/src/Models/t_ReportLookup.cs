using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// Report list entry: the report's name and order inside its scope, and the GUID of its file.
/// </summary>
public class t_ReportLookup : EntityBase
{
    public int ScopeId { get; set; }

    public Guid ReportGuid { get; set; }

    public int OrderNum { get; set; }

    public string ReportName { get; set; }
}
