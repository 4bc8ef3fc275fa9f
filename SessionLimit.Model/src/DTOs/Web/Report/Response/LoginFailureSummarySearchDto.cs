/*
 * One login failure: the account name, its domain's NetBIOS name, and the failure reason's id and
 * scope name.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class LoginFailureSummarySearchDto
    {
        public string UserSamAccountName { get; set; }
        public string DomainNetbios { get; set; }
        public long FailureReasonId { get; set; }
        public string FailureReasonScopeName { get; set; }
    }
}
