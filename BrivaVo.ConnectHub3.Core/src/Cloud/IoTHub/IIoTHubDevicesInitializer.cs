/*
 * Supplies the IoT Hub device layer with what it needs per machine: a printer model, its
 * parameters and a request function. It also supplies the shared DLL and account managers, the
 * device-to-cloud invoker, and a hook for printer-list changes.
 */
using Newtonsoft.Json.Linq;

using BrivaVo.Common;

using System;
using System.Collections.Specialized;
using BrivaVo.ConnectHub3.Core.Dlls;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub
{
    public interface IIoTHubDevicesInitializer
    {
        void SetPrinterListChangedNotificationHandler(NotifyCollectionChangedEventHandler handler);
        /// <summary>
        /// The returned function takes a JSON request and a callback that receives a success flag
        /// and a JSON reply, and returns a bool.
        /// </summary>
        Func<JObject, Action<bool, JObject>, bool> GetPrinterModelRequestFunction(string machineid);
        PrinterParameter GetPrinterParameter(string machineid);
        PrinterModel GetPrinterModel(string machineid);
        DLLManager GetDLLManagerInstance();
        IAccountManager GetAccountManagerInstance();
        Func<JObject, System.Threading.Tasks.Task<JObject>> GetD2CInvokeFunction();
    }
}
