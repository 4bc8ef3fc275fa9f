/*
 * One row of an event search result, joining user, computer, domain controller and activity data
 * with the event and last logon times.
 */
using System.Text.Json.Serialization;

namespace SessionLimit.Model.DTOs.Web.Event
{
    public class EventsSearchDto
    {
        public long UserId { get; set; }
        public long ComputerId { get; set; }
        public string SamAccountName { get; set; }
        public string DomainName { get; set; }
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public string DomainController { get; set; }
        public DateTime EventDate { get; set; }
        public DateTime LastLogonTime { get; set; }
        public string ActivityTypeScopeName { get; set; }
        /// <summary>
        /// Left out of JSON, so clients see it only through LogonType.
        /// </summary>
        [JsonIgnore]
        public bool IsRemote { get; set; }
        /// <summary>
        /// Computed on each read: false gives "Interactive" and true gives "Remote". With no setter
        /// it is written to JSON but never read back.
        /// </summary>
        public string LogonType { get => IsRemote == false ? "Interactive" : "Remote"; }
    }
}
