/*
 * Extends the session date-range filter with numeric computer ids.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class SessionInformationofComputerSearchDto : SessionInformationSearchDto
    {
        public List<long> ComputerList { get; set; }
    }
}
