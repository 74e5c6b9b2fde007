/*
 * Contract for a handler that answers an IoT Hub direct-method request with a method response.
 */
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public interface IIoTHubDevicesFunction
    {
        System.Threading.Tasks.Task<MethodResponse> Run(MethodRequest methodRequest, object userContext);
    }
}
