/*
 * Reports one Windows session in a heartbeat reply, saying whether its user may stay logged on,
 * and carries the MFA settings to apply to it.
 */
using SessionLimit.Model.DTOs.Base;
using SessionLimit.Model.DTOs.Entity;
using SessionLimit.Model.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace SessionLimit.Model.DTOs.Agent.Response;

public class HBMultiSessionResponseDto
{
    public string UserSID { get; set; }
    public int WinSessionId { get; set; }
    public bool IsLogonAllowed { get; set; }
    public string ComputerUId { get; set; }
    /// <summary>
    /// Nullable, so an entry can be sent without a session id.
    /// </summary>
    public long? SessionId { get; set; }
    public bool SendLogonEvent { get; set; }
    public MfaSettingsResponseDto MfaSettings { get; set; }
}
