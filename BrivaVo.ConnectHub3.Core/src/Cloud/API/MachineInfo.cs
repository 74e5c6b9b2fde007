/*
 * Wraps the hub's cloud calls about machines. Each method builds a request object holding an
 * endpoint path, a method name ("Put" or "Get") and a param object, and passes it to the
 * caller-supplied d2cInvoker. It then reads the reply's "result" flag and, where needed, its
 * "content" string. Registration, revocation and status lookups each address one machine through
 * the path, while the nickname lookup sends many ids in one comma-joined param. A null invoker is
 * treated as an empty reply, so the method returns its failure value instead of throwing.
 */
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    public static class MachineInfo
    {
        /// <summary>
        /// Registers the model's machine id and printer type with a Put. Returns true only when the
        /// reply's result parses to true; an empty reply, a missing invoker or any other result
        /// gives false.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> UploadMachineInfo(PrinterModel model, Func<JObject, System.Threading.Tasks.Task<JObject>> d2cInvoker)

        {
            JObject param = new JObject
            {
                { "endpoint", "printers/machines/" + model.MachineID},
                { "method", "Put" },
                {
                    "param", new JObject
                    {
                        { "machineid", model.MachineID },
                        { "machinetype", model.PrinterType }
                    }
                }
            };

            JObject response = await (d2cInvoker?.Invoke(param) ?? System.Threading.Tasks.Task.FromResult(new JObject()));

            if (response == null || !response.HasValues) { return false; }

            bool? result = JsonParser.ToObject<bool?>(response["result"]);

            if (result != null)
            {
                if (result == false) { return false; }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends a Put with an empty param to the machine's revoke path. As in the upload, only a
        /// result of true yields true.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> RevokeCompanyID(string machineid, Func<JObject, System.Threading.Tasks.Task<JObject>> d2cInvoke)
        {
            JObject param = new JObject
            {
                { "endpoint", "printers/machines/" + machineid + "/revoke"},
                { "method", "Put" },
                { "param", new JObject {} }
            };

            JObject response = await (d2cInvoke?.Invoke(param) ?? System.Threading.Tasks.Task.FromResult(new JObject()));

            if (response == null || !response.HasValues) { return false; }

            bool? result = JsonParser.ToObject<bool?>(response["result"]);
            if (result != null)
            {
                if (result == true) { return true; }
            }

            return false;
        }

        /// <summary>
        /// Returns the integer status carried in the reply's content. Returns -1 when the reply is
        /// empty, when result is not true, or when content has no status that parses to an int.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> CheckMachineStatus(string machineid, Func<JObject, System.Threading.Tasks.Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject
            {
                { "endpoint", "printers/machines/" + machineid},
                { "method", "Get" },
                { "param", new JObject { } }
            };

            JObject response= await (d2cInvoker?.Invoke(param) ?? System.Threading.Tasks.Task.FromResult(new JObject()));

            if (response == null || !response.HasValues) { return -1; }

            bool? result = JsonParser.ToObject<bool?>(response["result"]);
            if (result != null && result==true) 
            {
                // Content arrives as a JSON string and has to be parsed a second time. For
                // example, content "{\"status\":2}" yields 2.
                JObject content= JsonParser.FromObject<JObject>(JsonParser.ToObject<string?>(response["content"]));
                if (content?.ContainsKey("status")==true && JsonParser.ToObject<int?>(content?["status"]) is int value)
                {
                    return value;
                }                
            }          
            return -1; //failed to check or parse the status code

        }

        public class NicknameClass
        {
            public string Machineid = string.Empty;
            public string Nickname= string.Empty;
        }

        public static async System.Threading.Tasks.Task<List<NicknameClass>> GetNickname(List<string> machineidList, Func<JObject, System.Threading.Tasks.Task<JObject>> d2cInvoker)
        {
            // Several ids travel in one request, so ["A1","B2"] is sent as "A1,B2".
            string machineids=string.Join(",",machineidList);
            JObject param = new JObject
            {
                { "endpoint", "printers/machine/nickname"},
                { "method", "Get" },
                { "param", new JObject{{ "machineid",machineids }}}
            };

            JObject response = await (d2cInvoker?.Invoke(param) ?? System.Threading.Tasks.Task.FromResult(new JObject()));

            List<NicknameClass> nickList = new List<NicknameClass>();

            // A missing or null result counts as false, so an empty list is returned.
            if(response != null && Convert.ToBoolean(JsonParser.ToObject<bool?>(response["result"])))
            {
                var nicknames = JsonParser.FromObject<JArray?>(JsonParser.ToObject<string?>(response["content"]));
                if (nicknames != null)
                {
                    foreach (var nickname in nicknames)
                    {
                        // Entries that are not objects, or that lack either key, are skipped. A
                        // null id or nickname value becomes an empty string.
                        if (nickname is JObject obj && obj.ContainsKey("machineid") && obj.ContainsKey("nickname"))
                        {
                            nickList.Add(new NicknameClass
                            {
                                Machineid = JsonParser.ToObject<string?>(obj["machineid"]) ?? string.Empty,
                                Nickname = JsonParser.ToObject<string?>(obj["nickname"]) ?? string.Empty,
                            });
                        }
                    }
                }
            }
            return nickList;
        }
    }
}
