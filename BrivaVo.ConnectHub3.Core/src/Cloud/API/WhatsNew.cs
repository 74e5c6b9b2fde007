/*
 * Requests the what's-new link for a language and returns one of three answers. It returns null
 * when the reply is empty, result is not true, or content is absent. It returns an empty string
 * when content parses but has no url key. Otherwise it returns the url value as text.
 */
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

using System;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    public static class WhatsNew
    {
        public static async System.Threading.Tasks.Task<string?> GetWhatsNewLink(string language, Func<JObject, System.Threading.Tasks.Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject()
            {
                { "endpoint", "whatsnew" },
                { "method", "Get" },
                {
                    "param", new JObject
                    {
                        { "language", language }
                    }
                }
            };

            JObject response = await (d2cInvoker?.Invoke(param) ?? System.Threading.Tasks.Task.FromResult(new JObject()));

            if (response != null && response.HasValues && response.ContainsKey("result"))
            {
                var result = JsonParser.ToObject<bool?>(response["result"]);
                if (result != null)
                {
                    if (result == true && response.ContainsKey("content"))
                    {
                        string? content = JsonParser.ToObject<string?>(response["content"]);

                        if (content != null)
                        {
                            // Content that parses to null falls back to an empty object, which
                            // gives the empty-string answer rather than null.
                            JObject contentObject = JsonParser.FromObject<JObject?>(content) ?? new JObject();

                            // Interpolation uses the token's ToString, so a string url comes back
                            // without JSON quotes.
                            return contentObject.ContainsKey("url") ? $"{contentObject["url"]}" : string.Empty;
                        }
                    }
                }
            }

            return null;
        }
    }
}
