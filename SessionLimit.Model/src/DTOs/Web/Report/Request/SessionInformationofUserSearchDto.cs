/*
 * Extends the session date-range filter with users given as strings, not ids.
 */
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class SessionInformationofUserSearchDto : SessionInformationSearchDto
    {
        public List<string> UserList { get; set; }
    }
}
