/*
 * The printer stand-in's TCP port 9500, framed as the hub's senders build and parse it. One
 * listener serves plain and TLS: a connection whose first bytes are a TLS handshake record
 * (0x16 0x03) is wrapped in TLS with the printer's certificate. (A plain UI frame from a hub whose
 * address starts with 3. would look the same; on loopback it never does.) Inside, a first byte 0x03
 * starts the remote-command protocol, anything else is a UI-command frame.
 *
 * UI command, one per connection: [length][hub IPv4, 4 bytes][code][text], answered with "ACK",
 * "NACK" or [code | 0x80][text], followed by a 0 byte. 0x01 GET_VALUE name gives [0x81]"name=value"
 * (unknown name: NACK); 0x02 SYNC gives ACK, remembers the hub address from the frame and pushes the
 * state to it (UDP 60501); other codes: NACK.
 *
 * Remote command, several packets per connection: [0x03][length, 2 bytes][0][cmd, 2 bytes][type]
 * [argument][checksum], length = argument + 4, all bytes summing to 0xFF. The answer has the same
 * shape: byte 3 is 0 when accepted and 1 when refused, the type is echoed and the argument holds
 * the data. Reads (type 1): cmd 1 status, 8 bytes: display status, 0, 0, 0 and the word
 * size << 24 | flags in the printer's byte order (flag 0x20: the pending reply is longer than 255
 * bytes and is streamed); cmd 2 byte order: 0, 0 and 0x1234 in the printer's order; cmd 3 the pending
 * reply (as many bytes as asked, then it is gone). Writes (type 0): 0x0100 GET_VALUE name, 0x0101
 * SET_VALUE "name=value" (unknown name: refused), 0x0102 GET_ALL (the state JSON). A write answers its
 * reply at once and keeps it pending for cmd 3 or the stream. The stream request [0x03 0 1 1 0xFA]
 * gets the next segment [0x03][length, 2 bytes][0][up to 200 bytes][checksum] (length = data + 1)
 * and, after the last, the end packet of length 1.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace BrivaVo.Stubs
{
    public sealed partial class Printer
    {
        private const ushort GET_VALUE = 0x0100, SET_VALUE = 0x0101, GET_ALL = 0x0102;

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _tcp!.AcceptTcpClientAsync(_stop.Token); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                try
                {
                    client.Client.ReceiveTimeout = client.Client.SendTimeout = 10000;
                    var head = new byte[3];
                    int n = 0;
                    for (int i = 0; i < 200 && (n = client.Client.Receive(head, SocketFlags.Peek)) is > 0 and < 3; i++) Thread.Sleep(5);
                    if (n == 0) return;
                    if (n == 3 && head[0] == 0x16 && head[1] == 0x03)
                    {
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = Certificate, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 });
                        stream = tls;
                    }
                    int first = stream.ReadByte();
                    if (first == 0x03) ServeRemote(stream);
                    else if (first >= 4) ServeUi(stream, first);
                    (stream as SslStream)?.ShutdownAsync().Wait();
                }
                catch (Exception)
                {
                    // A hub that goes away or times out ends the connection.
                }
                finally
                {
                    stream.Dispose();
                }
            }
        }

        private void ServeUi(Stream stream, int length)
        {
            var frame = new byte[length];
            stream.ReadExactly(frame);
            var hub = new IPAddress(frame.AsSpan(0, 4));
            byte[] reply = frame.Length > 4 ? UiCommand(hub, frame[4], Encoding.UTF8.GetString(frame, 5, frame.Length - 5)) : Encoding.ASCII.GetBytes("NACK");
            stream.Write([.. reply, 0]);
            stream.Flush();
            // The hub closes (plain) or shuts down its sending side (TLS) once it has the answer.
            stream.ReadByte();
        }

        private byte[] UiCommand(IPAddress hub, byte code, string text)
        {
            switch (code)
            {
                case 0x01 when Get(text) is string value:
                    return [0x81, .. Encoding.UTF8.GetBytes($"{text}={value}")];
                case 0x02:
                    lock (_gate) _hubs.Add(hub);
                    Push(hub);
                    return Encoding.ASCII.GetBytes("ACK");
                default:
                    return Encoding.ASCII.GetBytes("NACK");
            }
        }

        private void ServeRemote(Stream stream)
        {
            byte[]? pending = null;
            int streamed = 0;
            do
            {
                var length = new byte[2];
                stream.ReadExactly(length);
                int dataLength = length[0] << 8 | length[1];
                var rest = new byte[dataLength + 1];
                stream.ReadExactly(rest);
                stream.Write(dataLength == 1 ? Segment(pending, ref streamed) : Answer([0x03, .. length, .. rest], ref pending, ref streamed));
                stream.Flush();
            } while (stream.ReadByte() == 0x03);
        }

        private byte[] Answer(byte[] packet, ref byte[]? pending, ref int streamed)
        {
            byte sum = 0;
            foreach (var b in packet) sum += b;
            int length = packet[1] << 8 | packet[2];
            ushort cmd = (ushort)(packet[4] << 8 | packet[5]);
            byte type = packet[6];
            if (sum != 0xFF || length < 4) return Packet(cmd, type, null);
            var argument = packet.AsSpan(7, length - 4).ToArray();
            if (type == 1) return Packet(cmd, type, Read(cmd, argument, ref pending));
            var data = Write(cmd, Encoding.UTF8.GetString(argument));
            if (data != null)
            {
                pending = data;
                streamed = 0;
            }
            return Packet(cmd, type, data);
        }

        private byte[]? Read(ushort cmd, byte[] argument, ref byte[]? pending)
        {
            switch (cmd)
            {
                case 1:
                    int size = pending?.Length ?? 0;
                    uint word = size > 255 ? 0x20u : (uint)size << 24;
                    return [(byte)_status, 0, 0, 0, .. LittleEndian ? [(byte)word, 0, 0, (byte)(word >> 24)] : new[] { (byte)(word >> 24), (byte)0, (byte)0, (byte)word }];
                case 2:
                    return [0, 0, .. LittleEndian ? [0x34, 0x12] : new byte[] { 0x12, 0x34 }];
                case 3:
                    var data = (pending ?? []).Take(argument.Length > 1 ? argument[1] : 0).ToArray();
                    pending = null;
                    return data;
                default:
                    return null;
            }
        }

        private byte[]? Write(ushort cmd, string text)
        {
            var pair = text.Split('=', 2);
            string? answer = cmd switch
            {
                GET_VALUE => Get(text) is string value ? $"{text}={value}" : null,
                SET_VALUE => pair.Length == 2 && Set(pair[0], pair[1]) ? text : null,
                GET_ALL => StateJson(),
                _ => null,
            };
            return answer is null ? null : Encoding.UTF8.GetBytes(answer);
        }

        /// <summary>The next stream segment of the pending reply, or the end packet.</summary>
        private static byte[] Segment(byte[]? pending, ref int streamed)
        {
            int left = (pending?.Length ?? 0) - streamed;
            if (left <= 0) return Checksum([0x03, 0, 1, 0, 0]);
            int size = Math.Min(200, left);
            // A segment holding a single byte has length 2, which the hub reads as the end.
            if (left - size == 1) size--;
            var data = pending!.AsSpan(streamed, size).ToArray();
            streamed += size;
            return Checksum([0x03, (byte)((size + 1) >> 8), (byte)(size + 1), 0, .. data, 0]);
        }

        /// <summary>An answer packet; null data means refused.</summary>
        private static byte[] Packet(ushort cmd, byte type, byte[]? data)
        {
            var body = data ?? [];
            return Checksum([0x03, (byte)((body.Length + 4) >> 8), (byte)(body.Length + 4), (byte)(data is null ? 1 : 0), (byte)(cmd >> 8), (byte)cmd, type, .. body, 0]);
        }

        /// <summary>Fills the last byte so that all bytes sum to 0xFF.</summary>
        private static byte[] Checksum(byte[] packet)
        {
            byte sum = 0;
            for (int i = 0; i < packet.Length - 1; i++) sum += packet[i];
            packet[^1] = (byte)~sum;
            return packet;
        }
    }
}
