/*
 * Fetches the user's subscription product with a Get on the me/subscription/product endpoint and
 * returns the parsed content.
 */
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

using System;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    public static class UserInfo
    {
        public static async System.Threading.Tasks.Task<JObject> CheckSubscription(Func<JObject, System.Threading.Tasks.Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject
            {
                {"endpoint", "me/subscription/product" },
                {"method", "Get" },
                {"param", new JObject() }
            };

            JObject response = await (d2cInvoker?.Invoke(param) ?? System.Threading.Tasks.Task.FromResult(new JObject()));

            // The result flag is not read. Missing content is replaced by "{}", and a null
            // deserialization by a new JObject, so callers always get a non-null object that may
            // be empty.
            return JsonParser.DeserializeObject<JObject>(JsonParser.ToObject<string?>(response?["content"]) ?? "{}",false) ?? new JObject();
        }
    }
}
