/*
 * Builds request objects for the cloud and sends each through a caller-supplied invoker delegate
 * that returns a response JObject. Each request holds an endpoint path, a method name and a param
 * object. The two Put methods turn the response into a bool: true only when its "result" entry
 * converts to boolean true. GetSubscription returns the response unchanged. No state is kept
 * between calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using System.Data.Common;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    public static class ConnectHubInfo
    {
        #region [Put regist log]

        /// <summary>
        /// Notify hub log in status to server.
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> PutConnectHubSigninInfo(Version version, Func<JObject, Task<JObject>>? d2cInvoker)
        {
            // The version is sent as its ToString form, and the sign-in time is the local time
            // formatted by the common DateTime utility.
            JObject signinInfo = new JObject()
            {
                ["endpoint"] = "connecthub/registration_logs",
                ["method"] = "Put",
                ["param"] = new JObject()
                {
                    ["version"] = version.ToString(),
                    ["lastsignindatetime"] = BrivaVo.Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now)
                }
            };

            // When the invoker is null, an empty JObject is awaited instead, so the HasValues
            // check below returns false rather than dereferencing null.
            var response = await (d2cInvoker?.Invoke(signinInfo) ?? Task.Run(() => { return new JObject(); }));
            if (response is null || !response.HasValues)
            {
                return false;
            }

            // Only a value that converts to a bool decides the outcome; a result that is null or
            // not boolean falls through to the final false.
            if (JsonParser.ToObject<bool?>(response["result"]) is bool isExecuted)
            {
                if (!isExecuted)
                {
                    return false;
                }
                return true;
            }
            return false; // Null or other types
        }

        #endregion

        #region [Upload regist log connection info]
        /// <summary>
        /// Upload log connection information to the cloud.
        /// </summary>
        /// <param name="tcpConnection">tcp is connectde</param>
        /// <param name="udpConnection">udp is connected</param>
        /// <returns></returns>
        public static async Task<bool> UploadRegisterInfo(bool tcpConnection, bool udpConnection, Func<JObject, Task<JObject>>? d2cInvoke)
        {
            JObject regiesterInfo = new JObject()
            {
                ["endpoint"] = "connecthub/registration_logs/",
                ["method"] = "Put",
                ["param"] = new JObject()
                {
                    ["tcpconnection"] = tcpConnection,
                    ["udpconnection"] = udpConnection
                }
            };

            var response = await (d2cInvoke?.Invoke(regiesterInfo) ?? Task.Run(() => { return new JObject(); }));
            if (response is null || !response.HasValues)
            {
                return false;
            }

            // This method checks for the "result" key before converting it, but the outcome
            // matches the sign-in method: anything other than boolean true gives false.
            if (response.ContainsKey("result"))
            {
                if (JsonParser.ToObject<bool?>(response["result"]) is bool isExecuted)
                {
                    if (!isExecuted)
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false; // Null or other types
        }
        #endregion

        #region [Subscription]
        /// <summary>
        /// Get the subscription product of the signed in user.
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetSubscription(Func<JObject, Task<JObject>> d2cInvoke)
        {
            // Here the delegate is non-nullable and the raw response is returned with no check of
            // "result" or "content".
            return await d2cInvoke.Invoke(GetSubscriptionPlan());
        }

        /// <summary>
        /// Builds the subscription-product request, which needs no parameters, so its param object
        /// is empty.
        /// </summary>
        static JObject GetSubscriptionPlan()
        {
            return new JObject()
            {
                ["endpoint"] = "me/subscription/product",
                ["method"] = "Get",
                ["param"] = new JObject()
            };
        }
        #endregion
    }
}
