namespace SessionLimit.Web.Common.Enums
{
    /// <summary>
    /// Event ids passed to LogHelper.Write (must stay within 0-65535).
    /// </summary>
    public enum LogModuleEnum
    {
        APIError = 8501
    }
}
