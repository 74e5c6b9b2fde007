/*
 * Stands in for the vendor's printer-search plug-in (EVLEBEXPrinterSearch.dll): what a search
 * learned about one printer. The hub reads these properties by reflection (DLLManager,
 * EventScheduler) and needs every string to be non-null.
 */
using System.Net;

namespace BrivaVo.EVLEBEXPrinterSearch
{
    public sealed class PrinterInfo
    {
        public string Machineid { get; set; } = string.Empty;
        /// <summary>Firmware version ("VER").</summary>
        public string Version { get; set; } = string.Empty;
        public IPAddress Address { get; set; } = IPAddress.None;
        /// <summary>Printer-model plug-in for the machine id (ConvertMachineidToDLLname).</summary>
        public string DllName { get; set; } = string.Empty;
        /// <summary>True when the printer answered a TLS handshake on port 9500.</summary>
        public bool IsTLS { get; set; }
        public string Issuer { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        /// <summary>SHA-1 hash of the printer's TLS certificate, upper-case hex.</summary>
        public string CertHash { get; set; } = string.Empty;
    }
}
