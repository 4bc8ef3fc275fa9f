namespace SessionLimit.Model.Enums;

/// <summary>
/// Event ids for LogHelper.Write; each value is the number in its name.
/// </summary>
public enum ErrorLogEnumList
{
    service_sessions_8026 = 8026,
    service_sessions_8028 = 8028,
    service_computers_8165 = 8165
}
