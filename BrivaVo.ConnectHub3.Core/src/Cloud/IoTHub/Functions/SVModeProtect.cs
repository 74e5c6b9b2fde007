/*
 * Answers the SVModeProtect direct method, which sets the protection of a printer's service mode.
 * The body ({"machineid", ...the setting}) goes to the printer model's Request function as type
 * "SVModeProtect", and the model's reply comes back as {"result": code, "response": {...}}.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class SVModeProtect : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public SVModeProtect(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            return ForwardToPrinter(methodRequest, nameof(SVModeProtect));
        }
    }
}
