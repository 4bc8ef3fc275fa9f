/*
 * Extends the session date-range filter with user ids and two separate computer id lists, a first
 * and a second.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class SimultaneousSessionsSearchDto : SessionInformationSearchDto
    {
        public List<long> UserList { get; set; }
        public List<long> FirstComputerList { get; set; }
        public List<long> SecondComputerList { get; set; }
    }
}
