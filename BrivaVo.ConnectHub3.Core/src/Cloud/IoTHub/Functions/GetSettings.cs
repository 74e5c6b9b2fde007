/*
 * Answers the GetSettings direct method. It reads a machine ID and a comma-separated list of
 * setting paths, resolves each path against that printer's parameters, and returns the values with
 * a result code. The JSON is shrunk until it fits a byte limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class GetSettings : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public GetSettings(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// These numbers are sent in the "result" field; a response whose result is never set
        /// reports UNKNOWN.
        /// </summary>
        public enum GET_SETTINGS_RESULT{
            UNKNOWN = -3,
            NO_PRINTER = -2,
            NOT_SUPPORT_SETTING = -1,
            SUCCEED = 0
        };

        private class GetSettingsRequest
        {
            [JsonProperty("machineid")]
            public string Machineid { get; set; }

            [JsonProperty("setting")]
            public string Setting { get; set; }     // カンマ区切りで指定された設定項目のデフォルト値を返却
        };

        private class GetSettingsResponse
        {
            [JsonProperty("values")]
            public Dictionary<string, Object> Values { get; set; }
            [JsonProperty("result")]
            public int Result { get; set; } = (int)GET_SETTINGS_RESULT.UNKNOWN;
        };
        /// <summary>
        /// A missing body or machine ID, or an unknown printer, gives NO_PRINTER with no values.
        /// Every requested path appears in the values, with null when it cannot be resolved, and a
        /// repeated path is kept only once. The result is SUCCEED if at least one path resolves,
        /// otherwise NOT_SUPPORT_SETTING.
        /// </summary>
        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            GetSettingsRequest? info = JsonParser.FromObject<GetSettingsRequest>(methodRequest.DataAsJson);
            if (null == info || null == info.Machineid)
            {
                return Task.FromResult(GetResponse(GET_SETTINGS_RESULT.NO_PRINTER));
            }

            // Entries are trimmed, so "a, b" gives "a" and "b". A missing setting gives an empty
            // list, which yields NOT_SUPPORT_SETTING with empty values.
            List<string> strings = info.Setting?.Split(',').Select(item => item.Trim()).ToList() ?? new List<string>();

            var param = _initializer.GetPrinterParameter(info.Machineid);
            if (null == param)
            {
                return Task.FromResult(GetResponse(GET_SETTINGS_RESULT.NO_PRINTER));
            }

            Dictionary<string, Object?> keyValues = new Dictionary<string, object>();
            GET_SETTINGS_RESULT result = GET_SETTINGS_RESULT.NOT_SUPPORT_SETTING;

            foreach (string str in strings)
            {
                if (!keyValues.ContainsKey(str))
                {
                    // A path such as "x/y/z" reads parameter x and then descends into the JObject
                    // keys y and then z. A missing key or a value that is not an object makes the
                    // value null, and it stays null for the remaining tokens.
                    string[] tokens = str.Split("/");
                    object? value = null;
                    for (int idx = 0; idx < tokens.Length; ++idx)
                    {
                        if (0 == idx)
                        {
                            value = param.GetParameter(tokens[0]);
                        }
                        else
                        {
                            JObject? obj = value as JObject;
                            if (null != obj && obj.ContainsKey(tokens[idx]))
                            {
                                value = obj[tokens[idx]];
                            }
                            else
                            {
                                value = null;
                            }
                        }
                    }

                    keyValues.Add(str, value);

                    if (null != value)
                    {
                        result = GET_SETTINGS_RESULT.SUCCEED;
                    }
                }
            }

            return Task.FromResult(GetResponse(result, keyValues));
        }

        /// <summary>
        /// The loop finds the value with the most UTF-8 bytes in its ToString form. If the response
        /// would still be over the limit without that value, the key is removed; otherwise the
        /// value is shortened to a string by the excess. Example: a total of 125000 bytes with a
        /// largest value of 8000 gives 117000 without it, so that value loses 5000 characters. The
        /// loop edits the caller's dictionary in place.
        /// </summary>
        private MethodResponse GetResponse(GET_SETTINGS_RESULT result, Dictionary<string, object?>? values = null)
        {
            // The no-printer path serializes the response with a null values field.
            if (values is null)
                return C2dResponse(JsonConvert.SerializeObject(new GetSettingsResponse { Result = (int)result, Values = values }));

            // NOTE: 128KBを超えると送信できないため、LimitBytesまでに収める
            GetSettingsResponse response;
            while (true)
            {
                response = new GetSettingsResponse { Result = (int)result, Values = values };
                int totalBytes = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(response));
                if (LimitBytes >= totalBytes)
                    break;

                string largestKey = values.OrderByDescending(item => Encoding.UTF8.GetByteCount(item.Value?.ToString() ?? string.Empty)).First().Key;
                int largestBytes = Encoding.UTF8.GetByteCount(values[largestKey]?.ToString() ?? string.Empty);
                if (LimitBytes < totalBytes - largestBytes)
                {
                    values.Remove(largestKey);
                }
                else
                {
                    string? text = values[largestKey]?.ToString();
                    // Cuts as many characters as there are excess bytes. Multi-byte characters or
                    // JSON escaping can leave the response still too large, and in that case the
                    // loop runs again; Math.Max keeps the length from going below zero.
                    values[largestKey] = text?.Substring(0, Math.Max(0, text.Length - (totalBytes - LimitBytes)));
                }
            }

            return C2dResponse(JsonConvert.SerializeObject(response));
        }
    }
}
