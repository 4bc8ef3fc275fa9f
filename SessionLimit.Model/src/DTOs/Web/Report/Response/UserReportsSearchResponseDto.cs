/*
 * Lookup lists for the user report, matching its filters: users, computers and both kinds of
 * domain by numeric id, and logon types by string id.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class UserReportsSearchResponseDto
    {
        public List<ReportResponseDto> UserList { get; set; }
        public List<ReportResponseDto> ComputerList { get; set; }
        public List<ReportResponseDto> UserDomainList { get; set; }
        public List<ReportResponseDto> ComputerDomainList { get; set; }
        public List<ReportNonIdResponseDto> LogonTypeList { get; set; }
        /// <summary>
        /// The five lists start empty; unlike the activity-denied response there is no IP address
        /// list.
        /// </summary>
        public UserReportsSearchResponseDto()
        {
            UserList = new List<ReportResponseDto>();
            ComputerList = new List<ReportResponseDto>();
            UserDomainList = new List<ReportResponseDto>();
            ComputerDomainList = new List<ReportResponseDto>();
            LogonTypeList = new List<ReportNonIdResponseDto>();
        }
    }
}
