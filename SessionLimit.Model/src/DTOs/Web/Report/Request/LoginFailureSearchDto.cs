/*
 * Filters for a login failure report: user names, domains and scope ids as strings, a string date
 * range with its time zone, and a language code.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class LoginFailureSearchDto
    {
        public List<string> UserList { get; set; }
        public List<string> DomainList { get; set; }
        public List<string> ScopeId { get; set; }
        public string TimeZone { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string LanguageCode { get; set; }
    }
}
