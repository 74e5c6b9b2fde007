/*
 * Answers the PatchSettings direct method, which changes settings of a printer. The body
 * ({"machineid", ...the settings to change}) goes to the printer model's Request function as
 * type "PatchSettings", and the model's reply comes back as {"result": code, "response": {...}}.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class PatchSettings : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PatchSettings(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            return ForwardToPrinter(methodRequest, nameof(PatchSettings));
        }
    }
}
