namespace SessionLimit.Data.Business.Interfaces
{
    /// <summary>
    /// Activity denied logs (no operations yet).
    /// </summary>
    public interface IActivityDeniedLogsService
    {
    }
}
