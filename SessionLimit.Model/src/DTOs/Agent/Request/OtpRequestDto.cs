namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// OtpRequestDto sınıfı, Agent tarafından SessionLimit oturum kilit açma, hizmet erişimi gibi işlemlerde tek seferlik gönderilen kodların
/// web api tarafına iletilmesini sağlayan sınıftır.
/// </summary>
public class OtpRequestDto
{
    /// <summary>
    /// Web Api tarafından oluşturulan MFA doğrulama Id'si
    /// </summary>
    public long MfaValidationId { get; set; }
    /// <summary>
    /// Kullanıcının girdiği otp kodu
    /// </summary>
    public string? OtpCode { get; set; }
    /// <summary>
    /// Kullanıcının seçmiş olduğu SMS veya Email bilgisi.
    /// </summary>
    public long MfaOptionsScopeId { get; set; }
    /// <summary>
    /// Web Api'a bağlanan Agent'ın ip numarası.
    /// </summary>
    public string? IpAddress { get; set; }
    /// <summary>
    /// Web Api tarafına olan bağlantının remote olması durumunda true olacak olan parametredir.
    /// </summary>
    public bool IsRemote { get; set; }
}
