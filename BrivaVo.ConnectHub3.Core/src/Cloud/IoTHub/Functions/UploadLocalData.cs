/*
 * Answers the UploadLocalData direct method: {"machineid", "parameter": "a,b/c"} reads those
 * parameter paths of the printer (as GetSettings does) and uploads them with this PC's device ID
 * by a D2C Put to printers/machines/{machineid}/localdata, param {"machineid", "values", "pcid"}.
 * Reply: {"result": code}; no paths, or a failed upload, gives FAILED.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class UploadLocalData : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        private readonly string _pcDeviceId;

        public UploadLocalData(IIoTHubDevicesInitializer initializer, string pcDeviceId) : base(initializer)
        {
            _pcDeviceId = pcDeviceId;
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            return UploadParameters(methodRequest, "localdata", _pcDeviceId);
        }
    }
}
