using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

/// <summary>
/// Summary rows filled only by the stored procedure GenerateUserReportSummary: which user logged on
/// to which computer, with the user's group or OU and the deletion flags of each side.
/// </summary>
public class t_UserReportSummary : EntityBase
{
    public long UserId { get; set; }

    public string UserSamAccountName { get; set; }

    public int UserIsDeleted { get; set; }

    public long ComputerId { get; set; }

    public string ComputerName { get; set; }

    public int ComputerIsDeleted { get; set; }

    /// <summary>
    /// Null when the user belongs to no mapped group or OU.
    /// </summary>
    public long? AdObjectId { get; set; }

    public string? AdObjectName { get; set; }

    public string? AdObjectType { get; set; }

    public int? AdObjectIsDeleted { get; set; }

    public long UserDomainId { get; set; }

    public string UserDomainNetbios { get; set; }

    public int UserDomainIsDeleted { get; set; }

    public long ComputerDomainId { get; set; }

    public string ComputerDomainNetbios { get; set; }

    public int ComputerDomainIsDeleted { get; set; }
}
