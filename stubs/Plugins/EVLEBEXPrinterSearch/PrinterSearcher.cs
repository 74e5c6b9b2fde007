/*
 * Stands in for the vendor's printer-search plug-in (EVLEBEXPrinterSearch.dll), whose statics the
 * hub calls by reflection. Searching one address opens a TLS handshake on port 9500 to read the
 * printer's certificate, then asks the printer for its machine id and firmware version ("VER") with
 * the UI command GET_VALUE (code 0x01, answer [0x81]"name=value"), over TLS when the handshake
 * worked and plain otherwise, through the hub's own UI-command senders. The vendor's network
 * browse (mDNS) can't be had here: SearchPrinter probes the addresses listed, comma-separated, in
 * the environment variable BRIVAVO_PRINTER_ADDRESSES, and finds nothing when it is unset.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Communications;

namespace BrivaVo.EVLEBEXPrinterSearch
{
    public static class PrinterSearcher
    {
        private const int PORT = 9500;
        private const byte UI_GET_VALUE = 0x01, UI_VALUE = 0x81;

        /// <summary>The printers found at the listed addresses, as PrinterInfo objects.</summary>
        public static async Task<List<object>> SearchPrinter()
        {
            var found = new List<object>();
            foreach (var text in (Environment.GetEnvironmentVariable("BRIVAVO_PRINTER_ADDRESSES") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (IPAddress.TryParse(text, out var address) && await Task.Run(() => SearchPrinterInfoWithTLS(address, out var info) ? info : null) is PrinterInfo info)
                    found.Add(info);
            }
            return found;
        }

        /// <summary>
        /// True when a printer at the address told its machine id. The info is filled as far as it
        /// got: the certificate fields stay empty and IsTLS false when no TLS handshake succeeded.
        /// </summary>
        public static bool SearchPrinterInfoWithTLS(IPAddress ipAddress, out PrinterInfo printerInfo)
        {
            printerInfo = new PrinterInfo { Address = ipAddress };
            if (ReadCertificate(ipAddress) is X509Certificate2 certificate)
            {
                printerInfo.IsTLS = true;
                printerInfo.Issuer = certificate.Issuer;
                printerInfo.Subject = certificate.Subject;
                printerInfo.CertHash = certificate.GetCertHashString();
            }
            printerInfo.Machineid = Ask(ipAddress, "machineid", printerInfo.IsTLS) ?? string.Empty;
            if (printerInfo.Machineid.Length == 0) return false;
            printerInfo.Version = Ask(ipAddress, "VER", printerInfo.IsTLS) ?? string.Empty;
            printerInfo.DllName = ConvertMachineidToDLLname(printerInfo.Machineid);
            return true;
        }

        /// <summary>
        /// "MODEL_SERIAL" gives "MODEL.dll", the series plug-in of that model; any other form gives "".
        /// </summary>
        public static string ConvertMachineidToDLLname(string machineid)
        {
            var parts = machineid.Split('_');
            return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0 ? parts[0] + ".dll" : string.Empty;
        }

        private static X509Certificate2? ReadCertificate(IPAddress address)
        {
            try
            {
                using var tcp = new TcpClient();
                if (!tcp.ConnectAsync(address, PORT).Wait(TimeSpan.FromSeconds(3))) return null;
                using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
                tls.ReadTimeout = tls.WriteTimeout = 3000;
                tls.AuthenticateAsClient(new SslClientAuthenticationOptions { TargetHost = "BrivaVo Corporation", EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 });
                return tls.RemoteCertificate is X509Certificate remote ? new X509Certificate2(remote) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string? Ask(IPAddress address, string name, bool tls)
        {
            byte[]? answer = null;
            Action<string, SocketCommand> take = (_, command) => answer = command.data as byte[];
            ISender sender = tls ? new UICommandTLSSender(take, _ => address, () => []) : new UICommandSender(take, _ => address);
            sender.Send(string.Empty, new SocketCommand
            {
                protcol = tls ? "uicommand_tls" : "uicommand",
                arrivalTime = DateTimeOffset.Now,
                data = (byte[])[UI_GET_VALUE, .. Encoding.UTF8.GetBytes(name)],
            }).Wait();
            if (answer is not { Length: > 1 } || answer[0] != UI_VALUE) return null;
            var pair = Encoding.UTF8.GetString(answer, 1, answer.Length - 1).Split('=', 2);
            return pair.Length == 2 && pair[0] == name ? pair[1] : null;
        }
    }
}
