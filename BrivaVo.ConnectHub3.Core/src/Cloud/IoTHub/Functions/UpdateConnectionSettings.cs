/*
 * Answers the UpdateConnectionSettings direct method: {"machineid", "connectionsettings"} sets the
 * printer's connection setting, given as an enum name or number. The model raises
 * PropertyChanged, and the printer commander stores the setting. Reply: {"result": code}; a value
 * that is not a defined setting gives FAILED.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class UpdateConnectionSettings : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public UpdateConnectionSettings(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            JObject? request = ReadRequest(methodRequest);
            PrinterModel? printer = ReadPrinter(request);
            if (null == printer)
                return Task.FromResult(Reply(FUNCTION_RESULT.NO_PRINTER));

            // TryParse accepts any number, so IsDefined rejects numbers that name no member.
            string? text = JsonParser.ToObject<string>(request?["connectionsettings"]);
            if (!Enum.TryParse(text, true, out PrinterConnectSettingsEnum setting) || !Enum.IsDefined(setting))
                return Task.FromResult(Reply(FUNCTION_RESULT.FAILED));

            printer.ConnectionSettings = setting;
            return Task.FromResult(Reply(FUNCTION_RESULT.SUCCEED));
        }
    }
}
