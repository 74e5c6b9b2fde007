/*
 * Answers the PostOperation direct method, which runs an operation on a printer. The body
 * ({"machineid", ...the operation}) goes to the printer model's Request function as type
 * "PostOperation", and the model's reply comes back as {"result": code, "response": {...}}.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class PostOperation : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public PostOperation(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            return ForwardToPrinter(methodRequest, nameof(PostOperation));
        }
    }
}
