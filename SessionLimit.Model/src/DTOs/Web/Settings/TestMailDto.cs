/*
 * Pairs a required e-mail address with mail server settings for a test mail.
 */
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class TestMailDto
    {
        /// <summary>
        /// DataType only labels the format; Required is what makes validation fail on a missing
        /// address.
        /// </summary>
        [Required]
        [DataType(DataType.EmailAddress)]
        public string MailAddr { get; set; }
        public NotificationSettingsDto baseSettings { get; set; }
    }
}
