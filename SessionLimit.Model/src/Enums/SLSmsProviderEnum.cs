namespace SessionLimit.Model.Enums;

/// <summary>
/// SLSmsProviderEnum sınıfı, Session Limit bünyesinde kullanılan SMS sağlayıcı türlerini belirten referans enum sınıfıdır.
/// </summary>
public enum SLSmsProviderEnum
{
    /// <summary>
    /// None is zero, so an unset value reads as None.
    /// </summary>
    None = 0,

    GenericProvider = 1,

    /// <summary>
    /// Same numbers as SMS.Provider.Enums.SmsProviderEnum, since stored settings are read as either.
    /// </summary>
    IletiYönetimi = 2,

    __Smspanel = 5,
}
