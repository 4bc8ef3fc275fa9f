namespace SessionLimit.Web.Common.Constants
{
    /// <summary>
    /// HS256 signing secret of the portal's JWTs (at least 32 bytes).
    /// </summary>
    public static class JwtSettingsConstants
    {
        public const string Secret = "SessionLimit.Web.Jwt.9427b819-7d69-469b-acbd-59b10ab815d9";
    }
}
