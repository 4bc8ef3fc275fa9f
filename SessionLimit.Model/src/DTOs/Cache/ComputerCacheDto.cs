/*
 * Keeps a small set of computer fields, all also present on t_ComputersDto, for caching.
 */
using System;

namespace SessionLimit.Model.DTOs.Cache;

public class ComputerCacheDto
{
    public long Id { get; set; }
    public DateTime? LastHeartBeat { get; set; }
    public string OperatingSystem { get; set; }
    public string AgentVersion { get; set; }
    public string IpAddress { get; set; }
    public long DomainId { get; set; }
}
