/*
 * Adds a JSON string and an e-mail address to the GUID and token report request.
 */
using SessionLimit.Model.DTOs.Web.Report.Base;

namespace SessionLimit.Model.DTOs.Web.Report.Search
{
    public class ReportRequestDto : ReportRequestBaseSearchDto
    {
        public string Json { get; set; }
        public string Email {get; set; }
    }
}
