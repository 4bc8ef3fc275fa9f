using SessionLimit.Model.DTOs.WebApiPrivate;

namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// SessionPolicyDto sınıfı, Agent'ın Web Api'a Login/Logoff operasyonundan önce göndereceği policy uygun kısıtlanması için gerekli parametrelerin taşındığı yapıdır.
/// </summary>
public class SessionPolicyDto
{
    /// <summary>
    /// Agent'ın Bulunduğu Pc'nin ComputerUId'si gerekli olan diğer tüm bilgileri de bu Dto'nun içerisinde barındırmaktadır.
    /// </summary>
    public HeartBeatRequestDto? ComputerItem { get; set; }
    /// <summary>
    /// Kullanıcının Oturum Açma anında yaratılan Sessionguid'si
    /// </summary>
    public Guid SessionGUID { get; set; }
    /// <summary>
    /// Kullanıcının Sid'i ekstra bilgilerle beraber gönderilir.
    /// </summary>
    public UserAgentDto? UserInformation { get; set; }
    /// <summary>
    /// Kullanıcı Oturum Tipi, Local Oturum veya Remote Oturum
    /// </summary>
    public string? SessionType { get; set; }
    /// <summary>
    /// UserActivity Tipi , örn. 'Logon', 'Logoff'
    /// </summary>
    public long UserActivity { get; set; }
    /// <summary>
    /// Kullanıcı Oturumunu açarken bağlandığı ip numarası.
    /// </summary>
    public string? IpAddress { get; set; }
    /// <summary>
    /// Kayıt oluşturulma zamanı (UTC).
    /// </summary>
    public DateTime CreateDate { get; set; }
    /// <summary>
    /// Kullanıcının Sessionlimit bünyesinde kayıtlı olacağı Domain policy'ının yüklü olduğu Domain Id'si.
    /// </summary>
    public long DomainId { get; set; }
    /// <summary>
    /// WebApi tarafından atanan her bir request için oluşturulan Action Id.
    /// </summary>
    public long ActionId { get; set; }
    /// <summary>
    /// WebApi tarafından atanan MFA doğrulaması için oluşturulan ID.
    /// </summary>
    public long? MfaValidationId { get; set; }
    /// <summary>
    /// Kullanıcı Idle olduğu süre aştıktan sonra Idle olduğu IdleTime
    /// </summary>
    public long? IdleTime { get; set; }
    /// <summary>
    /// Son Dc bilgisi
    /// </summary>
    public DcDto? LastDcItem { get; set; }

    /// <summary>
    /// CreateDate is stamped with UTC time when the object is built; a deserializer that supplies
    /// CreateDate overwrites this value afterwards.
    /// </summary>
    public SessionPolicyDto()
    {
        // Use DateTime.UtcNow, not local time, so that the value agrees with the UTC note on
        // CreateDate; every property except CreateDate keeps its default (zero ids, null
        // references).
        CreateDate = DateTime.UtcNow;
    }
}
