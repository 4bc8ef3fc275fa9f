namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// UserMfaSelectedRequestDto sınıfı, SessionLimit'e ilk kez bağlanan kullanıcının çift faktörlü kimlik doğrulama kodunun
/// gönderilmesini sağlayan DTO sınıfıdır.
/// </summary>
public class UserMfaSelectedRequestDto
{
    /// <summary>
    /// Kullanıcının seçtiği MFA seçeneğinin scope Id'si
    /// </summary>
    public long MfaOptionScopeId { get; set; }
    /// <summary>
    /// Kullanıcının Sid'i
    /// </summary>
    public string? UserSid { get; set; }
    /// <summary>
    /// Kullanıcının Computer Unique Id'si
    /// </summary>
    public string? ComputerUId { get; set; }
}
