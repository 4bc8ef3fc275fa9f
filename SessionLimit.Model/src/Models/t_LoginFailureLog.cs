/*
 * Entity logging a failed login by domain NetBIOS name and user name, with a failure reason id and
 * message.
 */
using SessionLimit.Model.Models.Base;

namespace SessionLimit.Model.Models;

public class t_LoginFailureLog : EntityBase
{
    public string DomainNetBIOS { get; set; }
    public string Username { get; set; }
    public long FailureReasonId { get; set; }
    public string FailureReasonMessage { get; set; }
}
