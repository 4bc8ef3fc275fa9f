/*
 * One computer for the session report, with its id, name and an int deleted marker.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class ComputerofSessionInformationSummarySearchDto
    {
        public long ComputerId { get; set; }
        public string ComputerName { get; set; }
        public int ComputerIsDeleted { get; set; }
    }
}
