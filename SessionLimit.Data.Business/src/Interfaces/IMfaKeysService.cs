namespace SessionLimit.Data.Business.Interfaces
{
    /// <summary>
    /// MFA keys (no operations yet).
    /// </summary>
    public interface IMfaKeysService
    {
    }
}
