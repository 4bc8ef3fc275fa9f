/*
 * Reports whether MFA is enabled, with a QR code and a validation id.
 */
namespace SessionLimit.Model.DTOs.WebApiPrivate
{
    public class MfaResultDto
    {
        public MfaResultDto() { }

        public MfaResultDto(bool isMfaEnabled, string qrCode, long? mfaValidationId = default)
        {
            QrCode = qrCode;
            IsMfaEnabled = isMfaEnabled;
            // GetValueOrDefault turns a null or omitted id into 0, so this constructor never
            // leaves MfaValidationId null.
            MfaValidationId = mfaValidationId.GetValueOrDefault();
        }

        public bool IsMfaEnabled { get; set; }
        public long? MfaValidationId { get; set; }
        public string QrCode { get; set; }
    }

}
