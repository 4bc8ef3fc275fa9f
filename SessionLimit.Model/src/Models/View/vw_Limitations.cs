namespace SessionLimit.Model.Models.View;

/// <summary>
/// Read-only view of protected and unprotected users and directory objects with their policy.
/// Id is a t_Users id when AdObjectTypeScopeId is the user type, otherwise a t_ADObjects id, so it
/// is not unique and the view has no key.
/// </summary>
public class vw_Limitations
{
    public long Id { get; set; }

    public long AdObjectTypeScopeId { get; set; }

    public string AdObjectTypeScopeName { get; set; }

    public long ProtectionTypeScopeId { get; set; }

    public string ProtectionTypeScopeName { get; set; }

    public string FQDN { get; set; }

    public string SamAccountName { get; set; }

    public string? PolicyName { get; set; }

    public long? PolicyId { get; set; }

    public Guid? ObjectGuid { get; set; }

    public long? DomainId { get; set; }

    /// <summary>
    /// Text, not a bool: the grid search lowers it and matches with Contains.
    /// </summary>
    public string PolicyEnable { get; set; }

    public string PolicyUserMapIsProtected { get; set; }

    public string? GroupName { get; set; }
}
