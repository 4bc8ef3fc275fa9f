/*
 * Filters for an access-denied report: user and computer ids, their domain ids and group or OU
 * ids, logon types and IP addresses, plus a time zone and start and end dates passed as strings.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class AccessDeniedSearchDto
    {
        public List<long> UserIdList { get; set; }
        public List<long> UserDomainIdList { get; set; }
        public List<long> UserGroupOUList { get; set; }
        public List<long> ComputerIdList { get; set; }
        public List<long> ComputerDomainIdList { get; set; }
        public List<long> ComputerGroupOUList { get; set; }
        public List<string> LogonTypeList { get; set; }
        public List<string> IpList { get; set; }
        public string TimeZone { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
