/*
 * Filters for a user report: ids of users, computers, their domains and group or OU ids, plus
 * logon types and a string date range in a time zone.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class UserReportsSearchDto
    {
        public List<long> UserIdList { get; set; }
        public List<long> UserDomainIdList { get; set; }
        public List<long> UserGroupOUList { get; set; }
        public List<long> ComputerIdList { get; set; }
        public List<long> ComputerDomainIdList { get; set; }
        public List<long> ComputerGroupOUList { get; set; }
        public List<string> LogonTypeList { get; set; }
        public string TimeZone { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        /// <summary>
        /// The working-hour flag sits beside start and end hours that are strings, like the dates.
        /// </summary>
        public bool IsWorkingHour { get; set; }
        public string StartWorkHour { get; set; }
        public string EndWorkHour { get; set; }
    }
}
