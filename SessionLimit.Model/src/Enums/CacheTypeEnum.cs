namespace SessionLimit.Model.Enums;

/// <summary>
/// CacheTypeEnum sınıfı, Web Api bünyesinde atılan cache'lerin identity türlerine göre oluşturulmasını sağlayan referans enum sınıfıdır.
/// </summary>
public enum CacheTypeEnum
{
    /// <summary>
    /// Codes sit in the 19000 block, matching ParentScopeEnum.CacheType.
    /// </summary>
    Domains = 19001,

    Settings = 19002,

    PolicyUserMaps = 19003,

    MFAPolicyUserMaps = 19004,

    License = 19005,
}
