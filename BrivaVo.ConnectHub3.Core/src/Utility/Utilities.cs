/*
 * Turns a stored or typed printer address into what PrinterModel.SetPort takes: an IPAddress stays
 * as it is, text that is an IP address (dotted IPv4 or IPv6) becomes an IPAddress, and any other
 * text (a USB symbolic name, or empty) stays a string.
 */
using System.Net;

namespace BrivaVo.ConnectHub3.Core.Utility
{
    public static class Utilities
    {
        public static object ParsePort(this object port)
        {
            if (port is string text
                && (text.Count(c => c == '.') == 3 || text.Contains(':'))
                && IPAddress.TryParse(text, out var address))
                return address;
            return port;
        }
    }
}
