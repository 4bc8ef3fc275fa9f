/*
 * Lookup lists for the login failure report: users and domains keyed by string ids, failure types
 * by numeric ids; none is initialized, so each stays null until set.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class LoginFailureSearchResponseDto
    {
        public List<ReportNonIdResponseDto> UserList { get; set; }
        public List<ReportNonIdResponseDto> UserDomainList { get; set; }
        public List<ReportResponseDto> FailureType { get; set; }
    }
}
