/*
 * Lookup lists for the policy change report: domains, users and policies, all string-keyed entries
 * and all null until assigned.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class PolicyChangeSearchResponseDto
    {
        public List<ReportNonIdResponseDto> UserDomainList { get; set; }
        public List<ReportNonIdResponseDto> UserList { get; set; }
        public List<ReportNonIdResponseDto> PolicyList { get; set; }
    }
}
