/*
 * Holds the computer choices for a session information report; the constructor starts the list
 * empty, so a new instance never has it null.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class ComputerofSessionInformationSearchResponseDto
    {
        public List<ReportResponseDto> ComputerList {get; set;}
        public ComputerofSessionInformationSearchResponseDto()
        {
            ComputerList = new List<ReportResponseDto>();
        }
    }
}
