using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// Report template content; linked to t_ReportLookup only through ReportGuid.
/// </summary>
public class t_ReportFiles : EntityBase
{
    public Guid ReportGuid { get; set; }

    public byte[] ReportByte { get; set; }
}
