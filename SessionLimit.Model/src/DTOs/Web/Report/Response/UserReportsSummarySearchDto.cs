/*
 * Flat record for the user report: a user, a computer and an AD object, with the domains of the
 * user and of the computer, each given by id and a name.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class UserReportsSummarySearchDto
    {
        public long UserId { get; set; }
        public string UserSamAccountName { get; set; }
        /// <summary>
        /// Deleted markers are ints, one per entity; the fields match
        /// ActivityDeniedSummarySearchDto except that there is no IP address.
        /// </summary>
        public int UserIsDeleted { get; set; }
        public long ComputerId { get; set; }
        public string ComputerName { get; set; }
        public int ComputerIsDeleted { get; set; }
        public long AdObjectId { get; set; }
        public string AdObjectName { get; set; }
        public string AdObjectType { get; set; }
        public int AdObjectIsDeleted { get; set; }
        public long UserDomainId { get; set; }
        public string UserDomainNetbios { get; set; }
        public int UserDomainIsDeleted { get; set; }
        public long ComputerDomainId { get; set; }
        public string ComputerDomainNetbios { get; set; }
        public int ComputerDomainIsDeleted { get; set; }
    }
}
