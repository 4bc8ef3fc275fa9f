/*
 * Describes one session for display, with its logon type label computed from two flags hidden from
 * JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace SessionLimit.Model.DTOs.Web.Session
{
    public class SessionsSearchDto
    {
        public string DomainName { get; set; }
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public DateTime SessionStart { get; set; }
        public string AgentVersion { get; set; }
        [JsonIgnore]
        public bool IsOffline { get; set; }
        [JsonIgnore]
        public bool IsRemote { get; set; }
        /// <summary>
        /// Offline false and remote true yields Remote; offline true and remote true yields Remote
        /// (Offline); the remaining cases give Interactive or Interactive (Offline).
        /// </summary>
        public string LogonType
        {
            get
            {
                if (!IsOffline && IsRemote)
                    return "Remote";
                if (!IsOffline && !IsRemote)
                    return "Interactive";
                if (IsOffline && IsRemote)
                    return "Remote (Offline)";
                return "Interactive (Offline)";
            }
        }

    }
}
