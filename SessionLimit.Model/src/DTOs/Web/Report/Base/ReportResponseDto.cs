/*
 * Report lookup entry with a numeric Id, display name and type.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Base
{
    public class ReportResponseDto
    {
        public long Id { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
    }
}
