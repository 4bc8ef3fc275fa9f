using SMS.Provider.Generics;

namespace SMS.Provider.Constants
{
    /// <summary>
    /// Separators of the stored header text ("key:value;key:value") and the placeholders that the
    /// message and the phone number replace in the URL and the request body.
    /// </summary>
    public class SmsProviderConstants : Singleton<SmsProviderConstants>
    {
        public string HeaderSplit { get; } = ";";

        public string HeaderKeyValSplit { get; } = ":";

        public string WWW_Form_UrlEncoded { get; } = "application/x-www-form-urlencoded";

        public string MessageParseString { get; } = "<@MESSAGE>";

        public string PhoneParseString { get; } = "<@PHONE>";
    }
}
