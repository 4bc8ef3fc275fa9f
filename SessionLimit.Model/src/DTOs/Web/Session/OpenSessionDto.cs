/*
 * One open session: its id, start time, whether it is remote, and the computer it runs on.
 */
using System;

namespace SessionLimit.Model.DTOs.Web.Session
{
    public class OpenSessionDto
    {
        public long SessionId { get; set; }
        public DateTime SessionStartDate { get; set; }
        public bool IsRemote { get; set; }
        public string ComputerName { get; set; }
    }
}
