namespace SessionLimit.Model.DTOs.Agent.Request;

/// <summary>
/// MultiLogonRequestDto sınıfı, User Agent login sürecinde web apiye iletilecek isteğin taşındığı yapıdır.
/// </summary>
public class MultiLogonRequestDto
{
    /// <summary>
    /// Kullanıcının SID bilgisi
    /// </summary>
    public string? UserSid { get; set; }
    /// <summary>
    /// Kullanıcının oturum açtığı computerın benzersiz uId bilgisi
    /// </summary>
    public string? ComputerUId { get; set; }
    /// <summary>
    /// Kullanıcının sahip olduğu domain bilgisi
    /// </summary>
    public string? UserDomainFQDN { get; set; }
    /// <summary>
    /// Kullanıcının oturum açma yöntemi remote ise true parametresi false ise false
    /// </summary>
    public bool IsRemote { get; set; }
    /// <summary>
    /// Kullanıcının ip numarası
    /// </summary>
    public string? IpAddress { get; set; }
    /// <summary>
    /// Kullanıcının bağlı çıktığı computer'ın cp sonucu.
    /// </summary>
    public bool IsCPUsed { get; set; }
    /// <summary>
    /// Kullanıcının bağlı olduğu makinenin adı
    /// </summary>
    public string? ComputerName { get; set; }
    /// <summary>
    /// Kullanıcının bulunduğu domain bilgisi
    /// </summary>
    public string? ComputerDomainFQDN { get; set; }
    /// <summary>
    /// Kullanıcını bağlandığı makina tarafından unique oluşturulan key
    /// </summary>
    public string? LogonUniqueId { get; set; }
    /// <summary>
    /// web Api tarfından atanacak çift faktörlü doğrulama bilgisidir.
    /// </summary>
    public long? MfaValidationId { get; set; }
    /// <summary>
    /// Kullanıcının ip numarası
    /// </summary>
    public List<string>? IPAddresses { get; set; }
}
