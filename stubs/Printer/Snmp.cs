/*
 * The printer stand-in's SNMPv1 agent on UDP 161 (any community is accepted). A GET answers each
 * OID named in the seed's "oids" with that value as an OCTET STRING. An unknown OID gives
 * error-status noSuchName (2) with its index and a NULL value; any other PDU type (the hub sends
 * only GET) gives genErr (5). The GetResponse echoes version, community and request id; lengths use
 * BER short or long form.
 */
using System.Net.Sockets;
using System.Text;

namespace BrivaVo.Stubs
{
    public sealed partial class Printer
    {
        private async Task SnmpLoop()
        {
            while (true)
            {
                UdpReceiveResult request;
                try { request = await _snmp!.ReceiveAsync(_stop.Token); }
                catch (SocketException) { continue; }
                catch (Exception) { return; }
                try
                {
                    await _snmp.SendAsync(SnmpAnswer(request.Buffer), request.RemoteEndPoint);
                }
                catch (Exception)
                {
                    // A malformed request gets no answer.
                }
            }
        }

        private byte[] SnmpAnswer(byte[] message)
        {
            var body = ReadTlv(message, 0).Body;
            var version = ReadTlv(body, 0);
            var community = ReadTlv(body, version.Next);
            var pdu = ReadTlv(body, community.Next);
            var requestId = ReadTlv(pdu.Body, 0);
            var bindings = ReadTlv(pdu.Body, ReadTlv(pdu.Body, ReadTlv(pdu.Body, requestId.Next).Next).Next).Body;
            int error = pdu.Tag == 0xA0 ? 0 : 5, index = 0, count = 0;
            var answers = new List<byte>();
            for (int at = 0; at < bindings.Length; count++)
            {
                var binding = ReadTlv(bindings, at);
                at = binding.Next;
                var oid = ReadTlv(binding.Body, 0);
                string? name = _oids.GetValueOrDefault(Oid(oid.Body));
                string? text = name is null ? null : Get(name);
                if (text is null && error == 0)
                {
                    error = 2;
                    index = count + 1;
                }
                answers.AddRange(Tlv(0x30, [.. Tlv(0x06, oid.Body), .. text is null ? Tlv(0x05, []) : Tlv(0x04, Encoding.UTF8.GetBytes(text))]));
            }
            return Tlv(0x30, [.. Tlv(0x02, version.Body), .. Tlv(0x04, community.Body),
                .. Tlv(0xA2, [.. Tlv(0x02, requestId.Body), .. Tlv(0x02, [(byte)error]), .. Tlv(0x02, [(byte)index]), .. Tlv(0x30, [.. answers])])]);
        }

        private static (byte Tag, byte[] Body, int Next) ReadTlv(byte[] data, int at)
        {
            byte tag = data[at++];
            int length = data[at++];
            if (length > 0x80)
            {
                int count = length & 0x7F;
                for (length = 0; count-- > 0;) length = length << 8 | data[at++];
            }
            return (tag, data[at..(at + length)], at + length);
        }

        private static byte[] Tlv(byte tag, byte[] body) =>
            [tag, .. body.Length < 0x80 ? [(byte)body.Length] : body.Length < 0x100 ? [0x81, (byte)body.Length] : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length }, .. body];

        /// <summary>Dotted text of an encoded OID: the first byte holds two parts, the rest are base-128.</summary>
        private static string Oid(byte[] body)
        {
            var parts = new List<long> { body[0] / 40, body[0] % 40 };
            long part = 0;
            foreach (var b in body.Skip(1))
            {
                part = part << 7 | (b & 0x7Fu);
                if (b < 0x80)
                {
                    parts.Add(part);
                    part = 0;
                }
            }
            return string.Join('.', parts);
        }
    }
}
