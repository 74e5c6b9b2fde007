/*
 * Answers the PostRemoteCommand direct method, which sends a remote command to a printer. The
 * body ({"machineid", ...the command}) goes to the printer model's Request function as type
 * "PostRemoteCommand", and the model's reply comes back as {"result": code, "response": {...}}.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class PostRemoteCommand : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PostRemoteCommand(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            return ForwardToPrinter(methodRequest, nameof(PostRemoteCommand));
        }
    }
}
