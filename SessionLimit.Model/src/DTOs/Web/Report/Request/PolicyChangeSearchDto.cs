/*
 * Filters for a policy change report by user, domain and policy, each a string list, over a string
 * date range in a time zone.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class PolicyChangeSearchDto
    {
        public List<string> UserList { get; set; }
        public List<string> DomainList { get; set; }
        public List<string> PolicyList { get; set; }
        public string TimeZone { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
