/*
 * Holds the user choices for a session information report; the constructor starts the list empty
 * rather than null.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class UserofSessionInformationSearchResponseDto
    {
        public List<ReportResponseDto> UserList {get; set;}
        public UserofSessionInformationSearchResponseDto()
        {
            UserList = new List<ReportResponseDto>();
        }
    }
}
