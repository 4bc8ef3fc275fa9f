using SessionLimit.Model.Enums;

namespace SessionLimit.Web.Common.Items
{
    /// <summary>
    /// One mail, sent through EmailHelper (SendEmail, or SendEmailAttachment for the Excel
    /// attachment).
    /// </summary>
    public class EmailItem
    {
        public string Host { get; set; }

        public bool EnableSSL { get; set; }

        public int Port { get; set; }

        public string FromUser { get; set; }

        /// <summary>
        /// Plain-text SMTP password.
        /// </summary>
        public string Password { get; set; }

        public string ToUser { get; set; }

        public EmailSettingsAuthenticationTypeEnum EmailAuthenticationType { get; set; }

        /// <summary>
        /// Subject and body; the report defaults are used when empty.
        /// </summary>
        public string Subject { get; set; }

        public string Body { get; set; }

        public byte[] AttachmentFile { get; set; }
    }
}
