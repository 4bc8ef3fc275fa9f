/*
 * One user for the session report: id, account name and int deleted marker.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class UserofSessionInformationSummarySearchDto
    {
        public long UserId { get; set; }
        public string UserSamAccountName { get; set; }
        public int UserIsDeleted { get; set; }
    }
}
