/*
 * Mail server settings: host, port, TLS switch, sender address, and an account with password plus
 * an IsAuth flag.
 */
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class NotificationSettingsDto
    {
        public string ServerName { get; set; }
        public bool TLS { get; set; }
        public int Port { get; set; }
        public string FromTo { get; set; }
        public string UserMail { get; set; }
        public string UserPassword { get; set; }
        public bool IsAuth { get; set; }
    }
}
