/*
 * Describes one computer for display, combining its directory record with its agent data. The
 * directory record gives the SID, names, enabled and deleted flags, and logon and password times.
 * The agent data gives the IP address, last heartbeat and version.
 */
namespace SessionLimit.Model.DTOs.Web.Computer
{
    public class AgentInfoDto
    {
        public string? ObjectSid { get; set; }
        public string? Name { get; set; }
        public string? DistinguishedName { get; set; }
        public string? IpAddress { get; set; }
        public DateTime? LastLogonTimestamp { get; set; }
        public DateTime? PwdLastSet { get; set; }
        public DateTime? LastHeartBeat { get; set; }
        /// <summary>
        /// Nullable, so an unknown state stays apart from false.
        /// </summary>
        public bool? IsADEnabled { get; set; }
        public bool? IsADDeleted { get; set; }
        public string? OperatingSystem { get; set; }
        public string? AgentVersion { get; set; }
    }
}
