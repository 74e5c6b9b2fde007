/*
 * Answers the PutNickname direct method: {"machineid", "nickname"} sets the printer's nickname
 * (an empty or missing nickname clears it). The model raises PropertyChanged, and the printer
 * commander stores the new name. Reply: {"result": code}.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class PutNickname : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PutNickname(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            JObject? request = ReadRequest(methodRequest);
            PrinterModel? printer = ReadPrinter(request);
            if (null == printer)
                return Task.FromResult(Reply(FUNCTION_RESULT.NO_PRINTER));

            string? nickname = JsonParser.ToObject<string>(request?["nickname"]);
            printer.Nickname = string.IsNullOrEmpty(nickname) ? null : nickname;
            return Task.FromResult(Reply(FUNCTION_RESULT.SUCCEED));
        }
    }
}
