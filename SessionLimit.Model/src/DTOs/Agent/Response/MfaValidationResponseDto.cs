/*
 * Returns a started MFA validation's id together with its QR code and reference code.
 */
namespace SessionLimit.Model.DTOs.Agent.Response;

public class MfaValidationResponseDto
{
    public long? MfaValidationId { get; set; }
    public string QrCode { get; set; }
    public string ReferenceCode { get; set; }
}
