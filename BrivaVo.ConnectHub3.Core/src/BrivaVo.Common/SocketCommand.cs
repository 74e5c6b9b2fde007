/*
 * One message between a printer model and the senders: the protocol tag that picks the sender
 * ("uicommand", "remote_tls", "snmp", "usb", ...), when it arrived, and its payload (byte[],
 * JObject or string depending on the protocol). Senders edit and forward received commands.
 */
namespace BrivaVo.Common
{
    public class SocketCommand
    {
        public string protcol { get; set; } = string.Empty;
        public DateTimeOffset arrivalTime { get; set; }
        public object? data { get; set; }
    }
}
