/*
 * Tells an agent whether MFA is on, which methods are enabled, and which option ids apply to
 * remote and interactive logons.
 */
namespace SessionLimit.Model.DTOs.Agent.Response;

public class MfaSettingsResponseDto
{
    public bool MfaEnabled { get; set; }
    public bool Sms { get; set; }
    public bool Authenticator { get; set; }
    public bool IsOpenSessionEffect { get; set; }
    public long? RemoteOption { get; set; }
    public long? InteractiveOption { get; set; }
}
