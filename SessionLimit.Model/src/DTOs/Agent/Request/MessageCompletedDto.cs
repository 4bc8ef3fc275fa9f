namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// MessageCompletedDto sınıfı, Agent tarafından ActionId ile Web API'ye iletilen verinin taşındığı yapıdır.
/// </summary>
public class MessageCompletedDto
{
    /// <summary>
    /// Agent tarafından alındığı bilgisinin dönülmüş olduğu actionId bilgisi.
    /// </summary>
    public long ActionId { get; set; }
}
