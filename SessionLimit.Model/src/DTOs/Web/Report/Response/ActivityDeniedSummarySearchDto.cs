/*
 * Flat record for the activity-denied report: a user, a computer, an AD object and an IP address,
 * with the domains of the user and the computer, each given by id and name.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class ActivityDeniedSummarySearchDto
    {
        public long UserId { get; set; }
        public string UserSamAccountName { get; set; }
        /// <summary>
        /// Every deleted marker is an int, not a bool; there is one for the user, the computer, the
        /// AD object and each domain.
        /// </summary>
        public int UserIsDeleted { get; set; }
        public long ComputerId { get; set; }
        public string ComputerName { get; set; }
        public int ComputerIsDeleted { get; set; }
        public long AdObjectId { get; set; }
        public string AdObjectName { get; set; }
        public string AdObjectType { get; set; }
        public int AdObjectIsDeleted { get; set; }
        public string IpAddress { get; set; }
        public long UserDomainId { get; set; }
        public string UserDomainNetbios { get; set; }
        public int UserDomainIsDeleted { get; set; }
        public long ComputerDomainId { get; set; }
        public string ComputerDomainNetbios { get; set; }
        public int ComputerDomainIsDeleted { get; set; }
    }
}
