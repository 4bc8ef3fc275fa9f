/*
 * Describes one computer and its agent: name, unique id, IP address, operating system, agent
 * version and object GUID as text.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class ADComputerRequestDto
    {
        public string ComputerName { get; set; }
        public string ComputerUId { get; set; }
        public string IPAddress { get; set; }
        public string OperatingSystem { get; set; }
        public string AgentVersion { get; set; }
        public string ObjectGuid { get; set; }
    }
}
