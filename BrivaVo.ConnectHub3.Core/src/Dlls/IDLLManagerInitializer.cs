/*
 * Supplies the DLL manager with plug-in sources. It downloads named DLLs, compares latest, default
 * and local versions, lists the default app DLLs, and loads an assembly by name. It also gives the
 * base control type and the IoT Hub devices instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;

namespace BrivaVo.ConnectHub3.Core.Dlls
{
    public interface IDLLManagerInitializer
    {
        Task<bool> DownloadDLLs(HashSet<string> dllNames);
        Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames);
        Task<Dictionary<string, Version>> GetDefaultDllVersions(bool force = false);
        Task<List<string>> GetDefaultAppDllList(bool force = false);
        Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames);
        Assembly? GetDllAssembly(string dllName);
        Type ControlBaseType();
        IoTHubDevices GetIoTHubDevicesInstance();
    }
}
