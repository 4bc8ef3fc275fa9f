/*
 * Describes one computer's heartbeat: its ids, name, domain, addresses, operating system and agent
 * version, plus the user entries on it.
 */
using System;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class HeartBeatSessionCheckRequestDto
    {
        /// <summary>
        /// Starts both lists empty, so a heartbeat with no users or addresses still has non-null
        /// lists.
        /// </summary>
        public HeartBeatSessionCheckRequestDto()
        {
            UserItemList = new List<UserAgentDto>();
            IPAddresses = new List<string>();

        }
        public List<UserAgentDto> UserItemList { get; set; }
        public string ComputerUId { get; set; }
        public long ComputerId { get; set; }
        public string Name { get; set; }
        public long DomainId { get; set; }
        public string DomainFQDN { get; set; }
        public string IpAddress { get; set; }
        public List<string> IPAddresses { get; set; }
        public string OperatingSystem { get; set; }
        public string AgentVersion { get; set; }
    }
}
