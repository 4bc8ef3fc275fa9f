using SessionLimit.Model.DTOs.WebApiPrivate;

namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// HeartBeatRequestDto sınıfı Agent'tan gönderilen heartbeat bilgilerinin taşındığı DTO'dur.
/// </summary>
public class HeartBeatRequestDto
{
    /// <summary>
    /// HeartBeatRequestDto için yapıcı metot.
    /// </summary>
    /// <param name="computerName">Agent'ın Bulunduğu Pc'nin adı</param>
    /// <param name="domainFqdn">Agent'ın Bulunduğu Pc'nin Domaini</param>
    /// <param name="operatingSystem">Agent'ın Bulunduğu Pc'nin Windows Versiyonu</param>
    /// <param name="agentVersion">Agent'ın Versiyonu</param>
    /// <param name="computerUId">Agent'ın Pc'sinin UId Bilgisi</param>
    /// <param name="activeUserList">Agent'ın Pcsinde login olmuş Aktif Kullanıcılar</param>
    /// <param name="iPAddresses">Agent'ın Ip listesi</param>
    public HeartBeatRequestDto(string computerName, string domainFqdn, string operatingSystem, string agentVersion, string computerUId, List<UserAgentDto>? activeUserList, List<string>? iPAddresses)
    {
        // The constructor never assigns IPAddress, so it stays null until the caller sets it
        // separately.
        ComputerName = computerName;
        DomainFQDN = domainFqdn;
        ComputerUId = computerUId;
        ActiveUserList = activeUserList;
        IPAddresses = iPAddresses;
        OperatingSystem = operatingSystem;
        // All seven parameters are stored as given, with no null or empty check, so a null list or
        // name passes straight through to the matching property; callers must handle null
        // ActiveUserList and IPAddresses.
        AgentVersion = agentVersion;
    }

    /// <summary>
    /// Agent'ın Bulunduğu Pc'nin adı
    /// </summary>
    public string? ComputerName { get; set; }
    /// <summary>
    /// Agent'ın Bulunduğu Pc'nin Domaini
    /// </summary>
    public string? DomainFQDN { get; set; }
    /// <summary>
    /// Agent'ın Bulunduğu Pc'nin UId
    /// </summary>
    public string? ComputerUId { get; set; }
    /// <summary>
    /// Agent'ın Pc'nin İşletim sistemi
    /// </summary>
    public string? OperatingSystem { get; set; }
    /// <summary>
    /// Agent Versiyonu
    /// </summary>
    public string? AgentVersion { get; set; }
    /// <summary>
    /// Agent'ın Bulunduğu Pc'nin Aktif olarak logon olmuş kullanıcı bilgileri
    /// </summary>
    public List<UserAgentDto>? ActiveUserList { get; set; }
    /// <summary>
    /// Agent'ın Ip bilgileri
    /// </summary>
    public List<string>? IPAddresses { get; set; }
    /// <summary>
    /// Authorize doğrulama için kullanılır
    /// </summary>
    public string? IPAddress { get; set; }
}
