namespace SessionLimit.Web.Common.Constants
{
    /// <summary>
    /// The product's fixed identity. ProcudctGUIDStr is the lower-case text of ProcudctGUID, so
    /// both forms key ToEncrypt/ToDecrypt/ToSignature the same way.
    /// </summary>
    public static class ApplicationStatics
    {
        public static readonly Guid ProcudctGUID = new Guid("937461a9-7910-4ed2-a050-38a6f308e987");

        public static readonly string ProcudctGUIDStr = ProcudctGUID.ToString().ToLowerInvariant();
    }
}
