using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// A request and its response kept as JSON text, with the method that handled it.
/// </summary>
public class t_TempRequests : EntityBase
{
    public string? RequestMethod { get; set; }

    public string? RequestJSON { get; set; }

    public string? ResponseJSON { get; set; }
}
