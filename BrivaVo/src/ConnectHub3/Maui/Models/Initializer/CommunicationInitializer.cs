/*
 * Connects the communication layer to the printer list held by the shared PrinterCommander. It
 * routes socket commands to a printer by machine ID, converts between machine IDs and each
 * printer's port value, and updates a printer's connection status from send results. A printer's
 * GetPort value is either an IP address or a symbol string, so each of the two lookups by ID
 * answers for only one kind. Every method reads the list afresh through DIContainer.
 */
using System.Linq;
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Communications;
using BrivaVo.ConnectHub3.Core.Dlls;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
    public class CommunicationInitializer : ICommunicationInitializer
    {
        /// <summary>
        /// process socket command
        /// </summary>
        /// <param name="machineid">ID of machine</param>
        /// <param name="command">socket command</param>
        public void ProcessSocketCommand(string machineid, SocketCommand command)
        {
            // Empty or null IDs and IDs not in the list are ignored without error.
            if (string.IsNullOrEmpty(machineid)) return;

            PrinterModel? model;
            if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid))
            {
                model = DIContainer.PrinterCommanderInstance().PrinterList[machineid];
            }
            else
            {
                model = null;
            }

            model?.ProcessSocketCommand(command);
        }

        /// <summary>
        /// translate machine IPAddress to machineid
        /// </summary>
        /// <param name="address">machine IPAddress</param>
        /// <returns>ID of machine</returns>
        public string TranslateIPAddressToMachineid(IPAddress address)
        {
            // A linear scan that returns the first printer whose port equals the address. With no
            // match it returns an empty string, and printers with a symbol port never match an IP
            // address.
            foreach (var elem in DIContainer.PrinterCommanderInstance().PrinterList)
            {
                if (elem.Value.GetPort().Equals(address))
                {
                    return elem.Key;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// translate machineid to machine IPAddress
        /// </summary>
        /// <param name="machineid">ID of machine</param>
        /// <returns>machine IPAddress</returns>
        public IPAddress TranslateMachineidToIPAddress(string machineid)
        {
            // Empty IDs, unknown IDs and printers whose port is a symbol all yield the IPv4
            // address 0.0.0.0.
            if (string.IsNullOrEmpty(machineid)) return new IPAddress([0x00, 0x00, 0x00, 0x00]);

            if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid))
            {
                if (DIContainer.PrinterCommanderInstance().PrinterList[machineid].GetPort() is IPAddress ipAddr)
                {
                    return ipAddr;
                }
            }

            return new IPAddress([0x00, 0x00, 0x00, 0x00]);
        }

        /// <summary>
        /// translate machineid to machine symbol
        /// </summary>
        /// <param name="machineid">ID of machine</param>
        /// <returns>machine symbol</returns>
        public string TranslateMachineidToSymbol(string machineid)
        {
            if (string.IsNullOrEmpty(machineid)) return string.Empty;

            if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid))
            {
                // Returns the port only when it is a string. A printer with an IP-address port
                // gives an empty string, as does an empty or unknown ID.
                if (DIContainer.PrinterCommanderInstance().PrinterList[machineid].GetPort() is string symbol)
                {
                    return symbol;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// set send result
        /// </summary>
        /// <param name="machineid">ID of the machine to send result</param>
        /// <param name="result">send result</param>
        public void SetSendResult(string machineid, SendResult result)
        {
            if (string.IsNullOrEmpty(machineid)) return;

            if (!DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid)) return;

            var model = DIContainer.PrinterCommanderInstance().PrinterList[machineid];

            // A printer in the NC status keeps that status whatever the result.
            if (model.ConnectionStatus is PrinterConnectStatusEnum.NC)
            {
                return;
            }

            switch (result)
            {
                case SendResult.NO_ERROR:
                    // Example: a NO_ERROR result for printer P sets Restricted if
                    // MyRestrictedCerts holds a cert with P's MachineID, otherwise Ready. The
                    // check uses the model's MachineID, not the machineid argument.
                    if (DIContainer.PrinterCommanderInstance().MyRestrictedCerts.Any(cert => cert.Machineid == model.MachineID))
                    {
                        model.ConnectionStatus = PrinterConnectStatusEnum.Restricted;
                    }
                    else
                    {
                        model.ConnectionStatus = PrinterConnectStatusEnum.Ready;
                    }
                    break;
                case SendResult.COMMAND_ERROR:
                    // A failed command (COMMAND_ERROR) leaves the status unchanged.
                    break;
                default:
                    // Every other result value marks the printer Restricted.
                    model.ConnectionStatus = PrinterConnectStatusEnum.Restricted;
                    break;
            }
        }

        /// <summary>
        /// ensure to retrieve DLL Manager instance
        /// </summary>
        /// <returns>a DLL Manager instance</returns>
        public DLLManager GetDllManagerInstance()
        {
            return DIContainer.DLLManagerInstance();
        }

        /// <summary>
        /// get restricted machine list
        /// </summary>
        /// <returns>restricted machine list</returns>
        public List<string> GetRestrictedMachines()
        {
            // Returns a new list on each call with one entry per cert, so a machine with several
            // certs appears several times.
            return [.. DIContainer.PrinterCommanderInstance().MyRestrictedCerts.Select(cert => cert.Machineid)];
        }
    }
}
