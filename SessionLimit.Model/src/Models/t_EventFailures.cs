/*
 * Entity capturing a failed event by plain computer and user names rather than foreign keys, with
 * optional logon details and a JSON string. The four names start as null! to satisfy nullable
 * annotations.
 */
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_EventFailures : EntityBase
{
    public string ComputerName { get; set; } = null!;
    
    public string ComputerFQDN { get; set; } = null!;
    
    public string UserName { get; set; } = null!;
    
    public string UserNetBIOS { get; set; } = null!;
    
    public bool? IsRemote { get; set; }
    
    public DateTime? LogonTime { get; set; }

    public string? SessionType { get; set; }

    public long? UserActivity { get; set; }
    
    public string? JSON { get; set; }
}
