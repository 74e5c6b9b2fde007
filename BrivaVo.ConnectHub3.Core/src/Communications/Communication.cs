/*
 * The hub's communication layer, a DI singleton built from ICommunicationInitializer: it builds
 * every sender with the initializer's delegates, starts the UDP receiver for commands the
 * printers push, and owns the per-machine SendingQueue that printer models send through.
 */
namespace BrivaVo.ConnectHub3.Core.Communications
{
    public class Communication
    {
        private readonly UDPReceiver _receiver;

        public SendingQueue SendingQueue { get; }

        public Communication(ICommunicationInitializer initializer)
        {
            var senders = new List<ISender>
            {
                new UICommandSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToIPAddress),
                new UICommandTLSSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToIPAddress, initializer.GetRestrictedMachines),
                new RemoteCommandSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToIPAddress),
                new RemoteCommandTLSSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToIPAddress, initializer.GetRestrictedMachines),
                new EndianCheckTLSSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToIPAddress, initializer.GetRestrictedMachines),
                new SNMPSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToIPAddress),
                new PanelApkSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToIPAddress, initializer.GetDllManagerInstance),
                new USBSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToSymbol),
                new USBDeviceIDSender(initializer.ProcessSocketCommand, initializer.TranslateMachineidToSymbol),
            };
            SendingQueue = new SendingQueue(senders, initializer.SetSendResult);
            _receiver = new UDPReceiver(initializer.ProcessSocketCommand, initializer.TranslateIPAddressToMachineid);
        }
    }
}
