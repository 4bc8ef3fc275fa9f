/*
 * Collects the lookup lists for an activity-denied report: users, computers and their domains as
 * numeric-id entries, and IP addresses and logon types as string-id entries.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class ActivityDeniedSearchResponseDto
    {
        public List<ReportResponseDto> UserList {get; set;}
        public List<ReportResponseDto> ComputerList { get; set; }
        public List<ReportResponseDto> UserDomainList { get; set; }
        public List<ReportResponseDto> ComputerDomainList { get; set; }
        public List<ReportNonIdResponseDto> IpAddressList { get; set; }
        public List<ReportNonIdResponseDto> LogonTypeList { get; set; }

        /// <summary>
        /// Starts all six lists empty, so a new response can be filled with Add calls and holds no
        /// null list unless a setter assigns one.
        /// </summary>
        public ActivityDeniedSearchResponseDto()
        {
            UserList = new List<ReportResponseDto>();
            ComputerList = new List<ReportResponseDto>();
            IpAddressList = new List<ReportNonIdResponseDto>();
            UserDomainList = new List<ReportResponseDto>();
            ComputerDomainList = new List<ReportResponseDto>();
            LogonTypeList = new List<ReportNonIdResponseDto>();
        }
    }
}
