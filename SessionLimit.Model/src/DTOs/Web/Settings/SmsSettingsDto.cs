/*
 * Describes an HTTP request for sending SMS: URL, content type, accept header, method, body and
 * extra header text, plus a nullable UseAuthorizeRequest flag and a TokenRequestItem.
 */
using SessionLimit.Model.Items;

namespace SessionLimit.Model.DTOs.Web.Settings
{
    public class SmsSettingsDto
    {
        public string ApiUrl { get; set; }
        public string ContentType { get; set; }
        public string HttpAccept { get; set; }
        public string MethodType { get; set; }
        public string RequestBody { get; set; }
        public string Header { get; set; }
        public bool? UseAuthorizeRequest { get; set; }
        public TokenRequestItem TokenRequestItem { get; set; }
    }
}
