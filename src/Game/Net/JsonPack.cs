/*
 * Deserializes JSON with Newtonsoft.Json, turning a JsonException into default(T) rather than
 * letting it escape.
 */
using Newtonsoft.Json;

namespace Game.Net
{
    public static class JsonPack
    {
        /// <summary>
        /// 解析json, 不是T的json时返回null
        /// </summary>
        public static T GetData<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                // For a value type T this is 0 or empty, not null.
                return default(T);
            }
        }
    }
}
