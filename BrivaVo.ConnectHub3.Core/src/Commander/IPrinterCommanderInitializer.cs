/*
 * Supplies the printer commander with its dependencies. These are the DLL folder and manager, a
 * per-machine function that queues socket commands, cloud invoke functions both hub-wide and per
 * machine, notification senders, and a sub-module invoker.
 */
using System;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;

namespace BrivaVo.ConnectHub3.Core.Commander
{
    public interface IPrinterCommanderInitializer
    {
        string DllFolderPath();
        Func<SocketCommand, bool> GetEnqueueFunction(string machineid);
        Func<JObject, Task<JObject>> GetD2CInvokeFunction();
        DLLManager GetDllManagerInstance();
        Func<JObject, Task<bool>> GetNotificationInvokeFunction();
        Func<JObject, Task<JObject>> GetModelD2CInvokeFunction(string machineid);
        Func<JObject, Task<bool>> GetModelNotificationInvokeFunction(string machineid);
        Func<JObject, Task<JObject>> GetSubModuleInvokeFunction();
    }
}
