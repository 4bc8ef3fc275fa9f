/*
 * Holds default language settings; Path is the constant text "Localization".
 */
namespace SessionLimit.Web.Common.Items
{
    public class LocalizationItem
    {
        public const string Path = "Localization";
        public string DefaultLanguage { get; set; }
        public string DefaultLanguagesPath { get; set; }
    }
}
