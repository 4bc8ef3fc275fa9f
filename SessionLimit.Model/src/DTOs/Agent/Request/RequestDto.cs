namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// RequestDto sınıfı, Agent tarafından Connect isteğinin Web Api'ye paket halinde iletildiği ve Data ile ValidUntil içerisinde geçerlilik tarihi bilgisinin paketlenerek
/// gönderilmesini sağlayan request DTO'sudur.
/// </summary>
public class RequestDto
{
    /// <summary>
    /// Agent'den aldığı datanın geçerlilik tarihi.
    /// </summary>
    public DateTime ValidUntil { get; set; }
    /// <summary>
    /// Anlamlı halinde parse edilmiş data.
    /// </summary>
    public string Data { get; set; } = null!;

    /// <summary>
    /// A new instance starts with ValidUntil at DateTime.MinValue, which lies before any real date,
    /// so a validity check against the current time fails until ValidUntil is set.
    /// </summary>
    public RequestDto()
    {
        ValidUntil = DateTime.MinValue;
        // Data starts as an empty string, not null, despite the null! initializer.
        Data = String.Empty;
    }
}
