/*
 * The printer stand-in's SNMPv1 agent on UDP 161 (any community is accepted). A GET answers each
 * OID named in the seed's "oids" with that value as an OCTET STRING; a SET stores an OCTET STRING or
 * INTEGER value under the OID's name and answers the stored value. An unknown OID, or a value the
 * printer refuses, gives error-status noSuchName (2) with its index and a NULL value; any other PDU
 * type gives genErr (5). The GetResponse echoes version, community and request id; lengths use BER
 * short or long form.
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
            int error = pdu.Tag is 0xA0 or 0xA3 ? 0 : 5, index = 0, count = 0;
            var answers = new List<byte>();
            for (int at = 0; at < bindings.Length; count++)
            {
                var binding = ReadTlv(bindings, at);
                at = binding.Next;
                var oid = ReadTlv(binding.Body, 0);
                var value = ReadTlv(binding.Body, oid.Next);
                string? name = _oids.GetValueOrDefault(Oid(oid.Body));
                if (pdu.Tag == 0xA3 && name != null && !Set(name, value.Tag == 0x02 ? Integer(value.Body) : Encoding.UTF8.GetString(value.Body)))
                    name = null;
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

        private static string Integer(byte[] body)
        {
            long value = body.Length > 0 ? (sbyte)body[0] : 0;
            for (int i = 1; i < body.Length; i++) value = value << 8 | body[i];
            return value.ToString();
        }
    }
}
