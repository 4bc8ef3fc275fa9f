/*
 * Answers a logon check with an allow flag, an optional message and denial scope, MFA settings,
 * and the user's existing sessions.
 */
using SessionLimit.Model.DTOs.Base;
using SessionLimit.Model.Enums;
using System.Collections.Generic;

namespace SessionLimit.Model.DTOs.Agent.Response;

public class MultiSessionResponseDto
{
    /// <summary>
    /// Starts with an empty session list, so entries can be added directly.
    /// </summary>
    public MultiSessionResponseDto()
    {
        SessionResponseList = new List<SessionResponseDto>();
    }

    /// <summary>
    /// Sets only the verdict fields and leaves SessionResponseList null; passing just settings
    /// gives IsLogonAllowed false, Message null and AccessDeniedTypeScopeId null.
    /// </summary>
    public MultiSessionResponseDto(MfaSettingsResponseDto mfaSettingsResponseDto, bool isLogonAllowed = false, string pMessage = null, long? pAccessDeniedTypeScopeId = null)
    {
        IsLogonAllowed = isLogonAllowed;
        Message = pMessage;
        MfaSettings = mfaSettingsResponseDto;
        AccessDeniedTypeScopeId = pAccessDeniedTypeScopeId;
    }
    public MfaSettingsResponseDto MfaSettings { get; set; }
    public bool IsLogonAllowed { get; set; }
    public string Message { get; set; }
    public long? AccessDeniedTypeScopeId { get; set; }
    public List<SessionResponseDto> SessionResponseList { get; set; }

}
