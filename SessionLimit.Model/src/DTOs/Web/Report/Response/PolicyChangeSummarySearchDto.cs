/*
 * One policy change entry with a user name, domain NetBIOS name and policy name.
 */
namespace SessionLimit.Model.DTOs.Web.Report.Response
{
    public class PolicyChangeSummarySearchDto
    {
        public string Username { get; set; }
        public string DomainNetbios { get; set; }
        public string PolicyName { get; set; }
    }
}
