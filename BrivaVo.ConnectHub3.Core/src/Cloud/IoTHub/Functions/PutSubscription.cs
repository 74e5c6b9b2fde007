/*
 * Answers the PutSubscription direct method: {"plan": {...}, "machineid": "A,B"} hands a new
 * subscription plan out in the order the daily check in EventScheduler uses: the listed printers
 * (unknown IDs are skipped), then every loaded module that has a NotifySubscription method, and
 * last the account manager, whose setter notifies the plan listeners. Reply: {"result": code}; a
 * missing plan gives FAILED.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class PutSubscription : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PutSubscription(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            JObject? request = ReadRequest(methodRequest);
            JObject? plan = request?["plan"] as JObject;
            if (null == plan)
                return Task.FromResult(Reply(FUNCTION_RESULT.FAILED));

            try
            {
                foreach (string machineid in (ReadMachineId(request) ?? string.Empty).Split(',').Select(item => item.Trim()).Where(item => item.Length > 0))
                    _initializer.GetPrinterModel(machineid)?.NotifySubscription(plan);

                foreach (object module in _initializer.GetDLLManagerInstance().moduleList.ToList())
                    module?.GetType().GetMethod("NotifySubscription")?.Invoke(module, new object[] { plan });

                _initializer.GetAccountManagerInstance().SubscriptionPlan = plan;
            }
            catch (Exception ex)
            {
                Log.logger.Error($"PutSubscription failed: {ex.Message}");
                return Task.FromResult(Reply(FUNCTION_RESULT.FAILED));
            }
            Log.logger.Info($"Change subscription. Plan : {plan}");
            return Task.FromResult(Reply(FUNCTION_RESULT.SUCCEED));
        }
    }
}
