namespace SessionLimit.Model.Enums;

/// <summary>
/// Event ids of the log lines written when the heartbeat caches are flushed to the database.
/// </summary>
public static class LogMessageType
{
    public const int AppHeartBeat = 8177;

    public const int AppUserHeartBeat = 8178;
}
