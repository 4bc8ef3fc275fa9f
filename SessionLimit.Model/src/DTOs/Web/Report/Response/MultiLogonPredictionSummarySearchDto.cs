/*
 * One user paired with a first and a second computer, each given by id and name.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class MultiLogonPredictionSummarySearchDto
    {
        public long UserId { get; set; }
        public string UserSamAccountName { get; set; }
        public long FirstComputerId { get; set; }
        public string FirstComputerName { get; set; }
        public long SecondComputerId { get; set; }
        public string SecondComputerName { get; set; }
    }
}
