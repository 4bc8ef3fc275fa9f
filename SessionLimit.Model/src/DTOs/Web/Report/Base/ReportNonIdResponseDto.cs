/*
 * Report lookup entry whose Id is a string rather than a number.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Base
{
    public class ReportNonIdResponseDto
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }
}
