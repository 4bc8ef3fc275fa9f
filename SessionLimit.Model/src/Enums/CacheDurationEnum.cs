namespace SessionLimit.Model.Enums;

/// <summary>
/// CacheDurationEnum sınıfı, Domain Services tarafından Web Apiden alınan Policy Cache'lerinin belli kurallar çerçevesinde
/// dinamik olarak belirlenmesini sağlayan enum sınıfıdır.
/// </summary>
public enum CacheDurationEnum
{
    /// <summary>
    /// Values run 0 to 14 as ordinal steps, not seconds; Second5 is 1, not 5.
    /// </summary>
    Never = 0,

    Second5 = 1,

    Second15 = 2,

    Second30 = 3,

    Minute01 = 4,

    Minute05 = 5,

    Minute15 = 6,

    Minute30 = 7,

    Hour01 = 8,

    Hour03 = 9,

    Hour06 = 10,

    Hour12 = 11,

    Day01 = 12,

    Day05 = 13,

    Infinitive = 14,
}
