/*
 * Answers the GetStatuses direct method. For the printer named by "machineid" it returns the
 * connection status, the connection setting and the display status by enum name, and the values
 * of the comma-separated parameter paths given in "parameter" (optional, read as in GetSettings).
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class GetStatuses : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public GetStatuses(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// Reply: {"result", "connectionstatus", "connectionsettings", "displaystatus", "values"};
        /// a missing or unknown printer gives {"result": NO_PRINTER} only.
        /// </summary>
        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            JObject? request = ReadRequest(methodRequest);
            PrinterModel? printer = ReadPrinter(request);
            if (null == printer)
                return Task.FromResult(Reply(FUNCTION_RESULT.NO_PRINTER));

            JObject values = ReadParameters(printer.Parameter, JsonParser.ToObject<string>(request?["parameter"]));

            return Task.FromResult(Reply(FUNCTION_RESULT.SUCCEED,
                ("connectionstatus", printer.ConnectionStatus.ToString()),
                ("connectionsettings", printer.ConnectionSettings.ToString()),
                ("displaystatus", printer.DisplayStatus.ToString()),
                ("values", values)));
        }
    }
}
