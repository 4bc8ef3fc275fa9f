/*
 * Lookup lists for a multi-logon prediction, shaped like the user and two computer filters of
 * SimultaneousSessionsSearchDto: users, first computers and second computers.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class MultiLogonPredictionResponseDto
    {
        public List<ReportResponseDto> UserList { get; set; }
        public List<ReportResponseDto> FirstComputerList { get; set; }
        public List<ReportResponseDto> SecondComputerList { get; set; }
        /// <summary>
        /// All three lists start empty, so callers can add to them directly.
        /// </summary>
        public MultiLogonPredictionResponseDto()
        {
            UserList = new List<ReportResponseDto>();
            FirstComputerList = new List<ReportResponseDto>();
            SecondComputerList = new List<ReportResponseDto>();
        }
    }
}
