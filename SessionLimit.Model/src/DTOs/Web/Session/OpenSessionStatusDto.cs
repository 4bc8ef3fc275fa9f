/*
 * Status of an open session: user name and type, domain FQDN, start time, whether remote, an int
 * session time and the last event as text.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.Session
{
    public class OpenSessionStatusDto
    {
        public string UserName { get; set; }
        public int SessionTime { get; set; }
        public string SessionLastEvent { get; set; }
        public bool IsRemote { get; set; }
        public string UserType { get; set; }
        public string DomainFqdn { get; set; }
        public DateTime SessionStart { get; set; }
    }
}
