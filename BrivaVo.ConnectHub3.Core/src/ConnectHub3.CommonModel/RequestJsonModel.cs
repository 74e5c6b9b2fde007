/*
 * Shape of a hub-to-model request passed to PrinterModel.Request, serialized as
 * {"key":"COMMAND","value":{"type":"Initialize"}}: the key names the kind of request and the value
 * carries its arguments.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ConnectHub3.CommonModel
{
    public class RequestJsonModel
    {
        public enum REQUEST_KEYS
        {
            COMMAND,
        }

        [JsonProperty("key")]
        [JsonConverter(typeof(StringEnumConverter))]
        public REQUEST_KEYS Key { get; set; }

        [JsonProperty("value")]
        public JObject? Value { get; set; }
    }
}
