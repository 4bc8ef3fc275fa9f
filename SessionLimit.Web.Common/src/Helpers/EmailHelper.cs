/*
 * Sends one SMTP mail built from an EmailItem, with an in-memory .xlsx attachment when one is
 * given, and reports the outcome as a ResultItem instead of throwing. SendEmail only forwards
 * here, so both entry points build the client and message, add credentials and the attachment,
 * send, and then dispose both.
 */
using System.Net;
using System.Net.Mail;
using SessionLimit.Web.Common.Items;

namespace SessionLimit.Web.Common.Helpers
{
    public class EmailHelper : Generic.Singleton<EmailHelper>
    {
        /// <summary>
        /// Sends the mail; an attachment is added only when AttachmentFile is set.
        /// </summary>
        public Task<ResultItem> SendEmail(EmailItem emailItem) => SendEmailAttachment(emailItem);

        /// <summary>
        /// Mails the Excel attachment from FromUser to ToUser over SMTP. Anonymous sends without
        /// credentials; every other type logs on as FromUser with the password.
        /// </summary>
        public async Task<ResultItem> SendEmailAttachment(EmailItem emailItem)
        {
            try
            {
                using (var client = new SmtpClient(emailItem.Host, emailItem.Port) { EnableSsl = emailItem.EnableSSL })
                using (var message = new MailMessage(emailItem.FromUser, emailItem.ToUser))
                {
                    // Credentials are set only for a non-Anonymous type that also has a password;
                    // with an empty password the client keeps its defaults and sends without
                    // logging on.
                    if (emailItem.EmailAuthenticationType != EmailSettingsAuthenticationTypeEnum.Anonymous && emailItem.Password.IsNotNullOrEmpty())
                    {
                        // This must come before the Credentials assignment, because the
                        // UseDefaultCredentials setter overwrites Credentials and would drop the
                        // NetworkCredential.
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(emailItem.FromUser, emailItem.Password);
                    }

                    message.Subject = emailItem.Subject.IsNotNullOrEmpty() ? emailItem.Subject : "SessionLimit Report";
                    message.Body = emailItem.Body.IsNotNullOrEmpty() ? emailItem.Body : MessageConstants.EmailBodyMessage;

                    if (emailItem.AttachmentFile != null)
                    {
                        // The file name carries the local send time as fourteen digits. The stream
                        // is disposed together with the message.
                        message.Attachments.Add(new Attachment(new MemoryStream(emailItem.AttachmentFile), $"Report_{DateTime.Now:yyyyMMddHHmmss}.xlsx",
                            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
                    }

                    await client.SendMailAsync(message);
                }

                return new ResultItem(true, null, MessageConstants.Success);
            }
            catch (Exception ex)
            {
                // Every failure is logged as event 9014 and returned as false with the exception
                // text, including an invalid address rejected by the MailMessage constructor.
                LogHelper.Instance.Write(ex.ToString(), 9014, true, null, MethodBase.GetCurrentMethod()?.DeclaringType?.Name, true);
                return new ResultItem(false, null, ex.Message);
            }
        }
    }
}
