namespace SessionLimit.Web.Common.Constants
{
    /// <summary>
    /// MemoryCache keys of the heartbeat lists that the sync services flush to the database.
    /// </summary>
    public static class CacheConstants
    {
        public const string HeartBeatComputerCache = "heartbeatcomputercache";

        public const string HeartBeatUserCache = "heartbeatusercache";
    }
}
