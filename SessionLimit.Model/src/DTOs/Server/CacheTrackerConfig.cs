/*
 * Holds an interval in seconds and a constant naming this configuration's scope.
 */
namespace SessionLimit.Model.DTOs.Server
{
    public class CacheTrackerConfig
    {
        public const string Scope = "CacheTrackerConfig";
        public int IntervalInSecond { get; set; }

    }
}
