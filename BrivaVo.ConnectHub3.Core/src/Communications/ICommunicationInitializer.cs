/*
 * Hooks the communication layer into the rest of the hub. It hands over incoming socket commands,
 * maps between IP addresses, machine ids and symbols, records send results, and lists restricted
 * machines.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;

using System.Collections.Generic;
using System.Net;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public interface ICommunicationInitializer
    {
        void ProcessSocketCommand(string machineid, SocketCommand command);
        string TranslateIPAddressToMachineid(IPAddress address);
        IPAddress TranslateMachineidToIPAddress(string machineid);
        string TranslateMachineidToSymbol(string machineid);
        void SetSendResult(string machineid, SendResult result);
        DLLManager GetDllManagerInstance();
        List<string> GetRestrictedMachines();
    }
}
