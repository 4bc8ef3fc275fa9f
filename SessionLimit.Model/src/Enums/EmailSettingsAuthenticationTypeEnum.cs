namespace SessionLimit.Model.Enums;

/// <summary>
/// EmailSettingsAuthenticationTypeEnum sınıfı, müsteri portal'ından girilen Email ayarlarının mail gönderim kanalına yansıması için gerekli olan enum sınıfıdır
/// </summary>
public enum EmailSettingsAuthenticationTypeEnum
{
    /// <summary>
    /// SpeciedUser keeps its spelling; renaming it changes the member name.
    /// </summary>
    Anonymous = 1,

    SpeciedUser = 2,

    System = 3
}
