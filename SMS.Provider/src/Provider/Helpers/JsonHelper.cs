/*
 * Wraps Newtonsoft.Json's JsonConvert behind one shared instance, using its default serializer
 * settings in both directions.
 */
using Newtonsoft.Json;
using SMS.Provider.Generics;

namespace SMS.Provider.Helpers
{
    public class JsonHelper : Singleton<JsonHelper>
    {
        public string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
