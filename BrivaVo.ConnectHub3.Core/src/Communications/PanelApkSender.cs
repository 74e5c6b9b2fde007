/*
 * Forwards a "panel" command to a Send method loaded by reflection from PanelApkSender.dll, an
 * assembly obtained from the DLLManager. The call passes the machine id, its IP address, the
 * command data and a callback. Each JObject passed to that callback is wrapped as a "panel"
 * SocketCommand and handed to ProcessSocket. The awaited bool becomes NO_ERROR when true and
 * NO_RESPONSE when false.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Dlls;
using Newtonsoft.Json.Linq;
using System.Net;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    internal class PanelApkSender : ISender
    {
        public enum STATUS_CODE
        {
            ERROR_DATA = -1,
            ERROR_COM_NOT_OPEN = -2,
            ERROR_COM_SEND_TIMEOUT = -3,
            ERROR_COM_RECV_TIMEOUT = -4,
            ERROR_COM_RECV_DATA = -5,
            ERROR_COM_SEND_ACK = -6,
            ERROR_COM_RECV_ACK = -7,
            NONE = 0,
            UPDATING = 1,
            UPDATE_SUCCESS = 2,
        }

        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress> GetIPAddress;
        private readonly Func<DLLManager> GetDLLManager;

        private const int BUFFER_SIZE = 2048;

        public PanelApkSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction, Func<DLLManager> dllManagerGetFunction)
        {
            ProcessSocket = processSocketCommandFunction;
            GetIPAddress = ipAddressGetFunction;
            GetDLLManager = dllManagerGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            if (!Equals(command.protcol, "panel"))
            {
                return false;
            }
            return true;
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            // A missing assembly and a missing type both give null here, and both end in
            // NotImplementedException.
            var type = GetDLLManager().GetDllAssembly("PanelApkSender.dll")?.GetType("BrivaVo.PanelApkSender.PanelApkSender");
            if (type == null)
            {
                throw new NotImplementedException();
            }

            // The target is null, so Send is called without an instance. Its return value must be
            // a Task<bool>, or the cast below throws InvalidCastException.
            var ret = type?.InvokeMember("Send", BindingFlags.InvokeMethod, null, null, new object[] {
                machineid,
                GetIPAddress(machineid),
                command.data!,
                new Action<string, JObject>(
                    (machineid, data) =>
                    {
                        // Uses the id the loaded code passes to the callback, not the outer
                        // machineid. No arrivalTime is set on these updates.
                        var command = new SocketCommand()
                        {
                            protcol = "panel",
                            data = data,
                        };

                        ProcessSocket(machineid, command);
                    }
                )
            });
            // A null return also ends in NotImplementedException instead of a SendResult.
            if (ret == null)
            {
                throw new NotImplementedException();
            }

            return await ((Task<bool>)ret) == true ? SendResult.NO_ERROR : SendResult.NO_RESPONSE;
        }
    }
}
