namespace SessionLimit.Web.Common.Constants
{
    public static class ApplicationConstants
    {
        /// <summary>
        /// CreatedBy/ModifiedBy of rows written by the system itself.
        /// </summary>
        public static readonly Guid AdminCreatedBy = new Guid("d731cd4b-b07c-4c67-adc5-099d9d330efb");

        /// <summary>
        /// The domain controller row used for logons the agent reports without a domain
        /// controller (cached logons).
        /// </summary>
        public static readonly Guid CacheLogonGuid = new Guid("f6f5dc72-7ae2-4a4a-870a-79aeeae34528");

        // Fixed GUIDs of the report templates, stored in t_ReportLookup.ReportGuid.
        public static readonly Guid MultiReport = new Guid("3304e675-daa9-47c4-8dc5-180c675bd767");
        public static readonly Guid UserReports = new Guid("2047ed05-9626-48c5-978c-8e1c1cf77fdb");
        public static readonly Guid SessionInformationUser = new Guid("ced659ad-1dc1-4322-970d-3940733a9b97");
        public static readonly Guid SessionInformationComputer = new Guid("d5e459a5-bd95-427b-9551-7eb345299a66");
        public static readonly Guid PolicyChange = new Guid("9c244593-73c5-48de-a7b5-4fb73d421b00");
        public static readonly Guid MultiLogonPredictionReport = new Guid("9c6a2ee5-db74-4a7c-986b-3c724a34960f");
        public static readonly Guid ComputerRestricted = new Guid("72d27953-8040-4f2c-a8dc-cb5b31aa43de");
        public static readonly Guid SessionInformation = new Guid("ee08fa72-2d76-4109-89c5-47f9b2032d63");
        public static readonly Guid LoginFailure = new Guid("47cce45a-04c6-464a-8df7-ddc3400620f5");

        /// <summary>
        /// Language code of the client to the language scope id the reports take
        /// (LanguageEnum: Turkish 18001, English 18002).
        /// </summary>
        public static readonly Dictionary<string, string> LanguageCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "tr", "18001" },
            { "tr-TR", "18001" },
            { "en", "18002" },
            { "en-US", "18002" },
        };

        /// <summary>
        /// Protection scope of users and directory objects (the 11000 user type scope).
        /// </summary>
        public enum ObjectProtection
        {
            Owner = 11001,

            Unprotected = 11002,

            Protected = 11003
        }
    }
}
