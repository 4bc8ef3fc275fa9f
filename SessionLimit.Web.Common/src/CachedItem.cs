using SessionLimit.Model.Enums;
using SessionLimit.Web.Common.Items;

/// <summary>
/// Holds a keyed value whose cache lifetime is picked from a fixed set of durations.
/// </summary>
public class CachedItem<T>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CachedItem{T}"/> class.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    /// <param name="cacheDuration">Duration of the cache; one day when not given.</param>
    public CachedItem(string key, T value, CacheDurationEnum cacheDuration = CacheDurationEnum.Day01)
    {
        Key = key;
        CacheDuration = cacheDuration;
        Value = value;
        // Registers the item with CacheHelper only after all three properties are assigned, so the
        // call can read them; creating an instance therefore has a side effect.
        SessionLimit.Web.Common.Helpers.CacheHelper.Set(this);
    }

    /// <summary>
    /// Gets or sets the key.
    /// </summary>
    /// <value>
    /// The key.
    /// </value>
    public string Key { get; set; }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    /// <value>
    /// The value.
    /// </value>
    public T Value { get; set; }

    /// <summary>
    /// Gets or sets the duration of the cache.
    /// </summary>
    /// <value>
    /// The duration of the cache.
    /// </value>
    public CacheDurationEnum CacheDuration { get; set; }

    /// <summary>
    /// Gets the duration.
    /// </summary>
    /// <returns></returns>
    public int Duration
    {
        // Lifetime in seconds, e.g. Hour03 is 3 * 60 * 60 = 10800. Enum values not listed give 0.
        get
        {
            switch (CacheDuration)
            {
                case CacheDurationEnum.Second5:
                    return 5;
                case CacheDurationEnum.Second15:
                    return 15;
                case CacheDurationEnum.Second30:
                    return 30;
                case CacheDurationEnum.Minute01:
                    return 1 * 60;
                case CacheDurationEnum.Minute05:
                    return 5 * 60;
                case CacheDurationEnum.Minute15:
                    return 15 * 60;
                case CacheDurationEnum.Minute30:
                    return 30 * 60;
                case CacheDurationEnum.Hour01:
                    return 1 * 60 * 60;
                case CacheDurationEnum.Hour03:
                    return 3 * 60 * 60;
                case CacheDurationEnum.Hour06:
                    return 6 * 60 * 60;
                case CacheDurationEnum.Hour12:
                    return 12 * 60 * 60;
                case CacheDurationEnum.Day01:
                    return 1 * 24 * 60 * 60;
                case CacheDurationEnum.Day05:
                    // Five days, 432000 seconds.
                    return 1 * 5 * 24 * 60 * 60;
                case CacheDurationEnum.Infinitive:
                    // Infinitive is kept for 365 days, 31536000 seconds, still well inside int range.
                    return 1 * 365 * 24 * 60 * 60;
                default:
                    return 0;
            }
        }
    }
}
