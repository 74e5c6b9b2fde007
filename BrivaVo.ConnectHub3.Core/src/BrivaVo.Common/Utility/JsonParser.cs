/*
 * Tolerant JSON helpers over Newtonsoft.Json. Every conversion returns null/default instead of
 * throwing, so callers can read cloud and device replies with `?? fallback`. FromObject treats a
 * string argument as JSON text to parse and converts any other object; IsJson tells whether a
 * text parses as the given kind of JSON token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common.Utility
{
    public static class JsonParser
    {
        /// <summary>
        /// Converts a token; a missing token, a JSON null or a token of an unsuitable type gives default.
        /// </summary>
        public static T? ToObject<T>(JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null) return default;
            try
            {
                return token.ToObject<T>();
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// A string is parsed as JSON text; a token or any other object is converted to T.
        /// Null or a failed conversion gives default.
        /// </summary>
        public static T? FromObject<T>(this object? obj)
        {
            if (obj == null) return default;
            if (obj is string text) return DeserializeObject<T>(text);
            try
            {
                var token = obj as JToken ?? JToken.FromObject(obj);
                return token is T t ? t : token.ToObject<T>();
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Parses JSON text into T, default on bad text. With parseDates false, date-like strings
        /// stay strings inside JObject/JToken results (used where the text is passed on as is).
        /// </summary>
        public static T? DeserializeObject<T>(string json, bool parseDates = true)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
                {
                    DateParseHandling = parseDates ? DateParseHandling.DateTime : DateParseHandling.None
                });
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// True when the text parses as JSON and the parsed token is a T (JToken accepts any JSON value).
        /// </summary>
        public static bool IsJson<T>(this string text) where T : JToken
        {
            try
            {
                return JToken.Parse(text) is T;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
