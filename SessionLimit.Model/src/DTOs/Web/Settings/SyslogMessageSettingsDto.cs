/*
 * Pairs a scope id with a syslog message type id.
 */
namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class SyslogMessageSettingsDto
    {
        public long ScopeId { get; set; }
        public short SyslogMessageTypeId { get; set; }
    }
}
