/*
 * Answers the UploadSpotParameter direct method (also registered as UploadSpotHistory):
 * {"machineid", "parameter": "a,b/c"} reads those parameter paths of the printer now (as
 * GetSettings does) and uploads them by a D2C Put to printers/machines/{machineid}/spotparameters,
 * param {"machineid", "values"}. Reply: {"result": code}; no paths, or a failed upload, gives FAILED.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public class UploadSpotParameter : IoTHubCommonFunction, IIoTHubDevicesFunction
    {
        public UploadSpotParameter(IIoTHubDevicesInitializer initializer) : base(initializer)
        {
        }

        public Task<MethodResponse> Run(MethodRequest methodRequest, Object userContext)
        {
            return UploadParameters(methodRequest, "spotparameters");
        }
    }
}
