/*
 * Carries the result of checking a one-time password.
 */
namespace SessionLimit.Model.DTOs.Agent.Response;

public class OtpResponseDto
{
    public bool OtpValidation { get; set; }
}
