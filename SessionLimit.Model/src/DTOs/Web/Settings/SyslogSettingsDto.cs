/*
 * Syslog target: a GUID, server address and port, a protocol and message format from enums, and a
 * TLS/SSL switch.
 */
using SessionLimit.Model.Enums;
using System;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class SyslogSettingsDto 
    {
        public Guid SyslogGUID { get; set; }
        public string ServerAdress { get; set; }
        public int Port { get; set; }
        public SysLogProtocolEnum Protocol { get; set; }
        public SysLogMessageFormatEnum Format { get; set; }
        public bool TlsSsl { get; set; }
    }
}
