namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// EventRequestDto sınıfı, Agent tarafından iletilecek Event bilgilerinin taşındığı yapıdır.
/// </summary>
public class EventRequestDto
{
    /// <summary>
    /// Kullanıcının oturum guid bilgisi.
    /// </summary>
    public Guid SessionGUID { get; set; }
    /// <summary>
    /// Windows Event'inin tipi.
    /// </summary>
    public string ActivityType { get; set; } = null!;
    /// <summary>
    /// Kullanıcının Windows oturum kimliği.
    /// </summary>
    public int WinSessionId { get; set; }
    /// <summary>
    /// Aktif kullanıcının bağlı olduğu domain adı
    /// </summary>
    public string Domain { get; set; } = null!;
    /// <summary>
    /// Aktif kullanıcının domain sınırlarındaki kullanıcı adı
    /// </summary>
    public string UserName { get; set; } = null!;
    /// <summary>
    /// Kullanıcının SID bilgisi
    /// </summary>
    public string? UserSID { get; set; }
    /// <summary>
    /// Kullanıcının bağlantı tipi Remote ise true (uzaktan masaüstü)
    /// </summary>
    public bool IsRemote { get; set; }
    /// <summary>
    /// Kullanıcının oturum açma tarihi
    /// </summary>
    public DateTime UserLogonTime { get; set; }
    /// <summary>
    /// Activitenin Agent makinesindeki tarih bilgisi
    /// </summary>
    public DateTime EventDate { get; set; }
    /// <summary>
    /// Oturum açan kullanıcının aktif olduğu pc yada sunucuya iletilen ip adresi
    /// </summary>
    public string IpAddress { get; set; } = null!;
}
