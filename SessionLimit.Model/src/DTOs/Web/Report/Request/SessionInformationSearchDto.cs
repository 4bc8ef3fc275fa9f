/*
 * Base of the session report filters: a time zone and a string date range.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Request
{
    public class SessionInformationSearchDto
    {
        public string TimeZone { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
    }
}
