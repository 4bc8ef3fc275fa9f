namespace SessionLimit.Data.Business.Interfaces
{
    /// <summary>
    /// Role mappings (no operations yet).
    /// </summary>
    public interface IRoleMapsService
    {
    }
}
