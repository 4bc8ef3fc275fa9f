namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// ShellRequestDto sınıfı, Agent'ın Web Api'ya burada tanımlı parametrelerle imzalı ve şifreli paket gönderebilmesini sağlayan yapıdır.
/// </summary>
public class ShellRequestDto
{
    /// <summary>
    /// RequestDto'nun şifreli halidir.
    /// </summary>
    public string RequestData { get; set; } = null!;
    /// <summary>
    /// RequestData'nın imzasıdır.
    /// </summary>
    public string Signature { get; set; } = null!;

    /// <summary>
    /// Both fields start as empty strings rather than null, so a default instance carries no
    /// payload and no signature.
    /// </summary>
    public ShellRequestDto()
    {
        RequestData = String.Empty;
        Signature = String.Empty;
    }
}
