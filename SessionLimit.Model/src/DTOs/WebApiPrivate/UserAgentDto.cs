/*
 * Describes one user session: session number, domain, user name and SID, a remote flag, logon
 * unique id, validity, logon, creation and last-activity times, and the last DcDto item.
 */
using SessionLimit.Model.DTOs.Agent.Request;
using System;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class UserAgentDto
    {
        public int SessionId { get; set; }
        public string Domain { get; set; }
        public string UserName { get; set; }
        public string UserSID { get; set; }
        public bool IsRemote { get; set; }
        public DateTime LogonTime { get; set; }
        public string LogonUniqueId { get; set; }
        public bool IsValid { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime LastActivityTime { get; set; }
        public DcDto LastDcItem { get; set; }
    }
}
