/*
 * Answers with an MFA-enabled flag, a message, a reference code and an optional validation id.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class MfaInfoResponseDto
    {
        public bool MfaValidationEnabled { get; set; }
        public string Message { get; set; }
        public string ReferenceCode { get; set; }
        public long? MfaValidationId { get; set; }
    }
}
