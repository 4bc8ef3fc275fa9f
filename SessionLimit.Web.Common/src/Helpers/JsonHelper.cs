using Newtonsoft.Json;

namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// JSON (Newtonsoft) of stored settings, claims and log data.
    /// </summary>
    public class JsonHelper : Generic.Singleton<JsonHelper>
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public string SerializeObject(object value, bool isIndented = false)
        {
            return JsonConvert.SerializeObject(value, isIndented ? Formatting.Indented : Formatting.None, _settings);
        }

        public T DeserializeObject<T>(string json)
        {
            return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, _settings);
        }

        /// <summary>
        /// A string is read as JSON; any other object is converted to T through its JSON.
        /// </summary>
        public T DeserializeObject<T>(object value)
        {
            return value switch
            {
                null => default,
                string json => DeserializeObject<T>(json),
                T same => same,
                _ => DeserializeObject<T>(SerializeObject(value))
            };
        }

        /// <summary>
        /// Same as DeserializeObject (the name some callers use).
        /// </summary>
        public T DeserizalizeObject<T>(object value) => DeserializeObject<T>(value);
    }
}
