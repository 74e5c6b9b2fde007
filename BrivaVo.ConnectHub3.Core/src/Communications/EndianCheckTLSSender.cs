/*
 * Asks a machine over TLS which byte order it uses, and reports the answer to the ProcessSocket
 * callback as an "endiancheck" command. Send looks up the address and connects over TCP, waiting
 * at most five seconds. It then runs a TLS 1.2 or 1.3 handshake, sends one read request built by
 * BuildCommand, and reads frames with ReadPacket, which ParsePacket checks and unpacks. The two
 * marker bytes at positions 2 and 3 of the 4-byte reply decide the isLittle flag. Every path that
 * returns, except the restricted-machine check, first sends a JObject with result true or false to
 * ProcessSocket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// Its only fields are the three injected callbacks, all readonly, so Send calls share nothing
    /// but what those callbacks share.
    /// </summary>
    public class EndianCheckTLSSender : ISender
    {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress> GetIPAddress;
        /// <summary>
        /// Called at the start of every Send. A machine id in the returned list makes Send return
        /// OFFLINE without connecting and without calling ProcessSocket.
        /// </summary>
        private readonly Func<List<string>> GetRestrictedMachines;

        public EndianCheckTLSSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction, Func<List<string>> getRestrictedMachines)
        {
            ProcessSocket = processSocketCommandFunction;
            GetIPAddress = ipAddressGetFunction;
            GetRestrictedMachines = getRestrictedMachines;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            // Matches only the "endiancheck_tls" protocol, while every report this sender produces
            // carries "endiancheck".
            return Equals(command.protcol, "endiancheck_tls");
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            TcpClient? tcp = null;
            SslStream? ss = null;
            MemoryStream? ms = null;

            if (GetRestrictedMachines().Contains(machineid))
            {
                return SendResult.OFFLINE;
            }

            try
            {
                var ipaddr = GetIPAddress(machineid);
                if (ipaddr.Equals(new IPAddress(new byte[] { 0, 0, 0, 0 })))
                {
                    var error = new SocketCommand()
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject() { { "result", false } }
                    };
                    ProcessSocket(machineid, error);
                    return SendResult.COMMAND_ERROR;
                }

                tcp = new TcpClient();
                // BeginConnect with a five-second wait limits connect time. A timeout throws, and
                // the general catch below turns that into OFFLINE.
                var result = tcp.BeginConnect(ipaddr, 9500, null, null);
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                if (!success)
                {
                    throw new Exception("Failed to connect.");
                }
                // EndConnect rethrows a refused or failed connect as SocketException, which is
                // also reported as OFFLINE.
                tcp.EndConnect(result);

                ss = new SslStream(
                            innerStream: tcp.GetStream(),
                            leaveInnerStreamOpen: false,
                            userCertificateValidationCallback: new RemoteCertificateValidationCallback(ValidateServerCertificate),
                            userCertificateSelectionCallback: null);

                var options = new SslClientAuthenticationOptions()
                {
                    TargetHost = "BrivaVo Corporation",
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                };
                // With one-second timeouts, a peer that stops answering makes Read or Write throw
                // IOException, which ends in the OFFLINE path.
                ss.ReadTimeout = 1000;
                ss.WriteTimeout = 1000;
                // The handshake runs synchronously, and a failed handshake throws into the general
                // catch.
                ss.AuthenticateAsClient(options);

                var repeat = 0;
                var receivePacket = Array.Empty<byte>();
                // Allows up to 10 attempts, but only a locked reply (ack with cmdlock) retries,
                // after 100 ms. Any other reply, valid or not, leaves the loop after one pass.
                while (repeat++ < 10)
                {
                    // Type 1, command 2, argument {0, 4} is the same frame that
                    // RemoteCommandSender sends for a GET of command 2, whose size table gives 4
                    // bytes.
                    byte[] request = BuildCommand(1, 2, new byte[] { 0, 4 });
                    ss.Write(request, 0, request.Length);
                    ms = ReadPacket(ss);
                    // GetBuffer can be longer than the data written, so only ms.Length bytes are
                    // copied.
                    var buffer = new byte[ms.Length];
                    Array.Copy(ms.GetBuffer(), buffer, buffer.Length);
                    if (ParsePacket(buffer, out ushort checkcmd, out bool ack, out bool cmdlock, out byte[] data))
                    {
                        if (ack)
                        {
                            if (cmdlock)
                            {
                                await Task.Delay(100);
                                continue;
                            }
                            // Only a payload of exactly 4 bytes is kept. Any other size leaves
                            // receivePacket empty, which ends as NO_RESPONSE.
                            if (data.Length == 4)
                            {
                                receivePacket = new byte[4];
                                Array.Copy(data, 0, receivePacket, 0, receivePacket.Length);
                            }
                        }
                    }
                    break;
                }
                ms?.Close();

                // Half-closes the sending side and reads once before closing the TLS stream and
                // socket. An IOException from that read, such as the one-second timeout, is
                // ignored.
                tcp.Client.Shutdown(SocketShutdown.Send);
                byte[] recvData = new byte[1024];
                try
                {
                    ss.Read(recvData, 0, recvData.Length);
                }
                catch (IOException)
                {
                }
                ss.Close();
                tcp.Close();

                if (receivePacket.Length == 0)
                {
                    var error = new SocketCommand()
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject() { { "result", false } }
                    };
                    ProcessSocket(machineid, error);
                    return SendResult.NO_RESPONSE;
                }

                // Bytes 2 and 3 carry the value 0x1234. High byte first (12 34) means big-endian,
                // so isLittle is false.
                if (receivePacket[2] == 0x12 && receivePacket[3] == 0x34)
                {
                    var ack = new SocketCommand()
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject()
                        {
                            { "result", true },
                            { "isLittle", false }
                        }
                    };
                    ProcessSocket(machineid, ack);
                    return SendResult.NO_ERROR;
                }

                // Low byte first (34 12) means little-endian, so isLittle is true.
                if (receivePacket[2] == 0x34 && receivePacket[3] == 0x12)
                {
                    var ack = new SocketCommand()
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject()
                        {
                            { "result", true },
                            { "isLittle", true }
                        }
                    };
                    ProcessSocket(machineid, ack);
                    return SendResult.NO_ERROR;
                }

                // Any other pair of marker bytes is reported as a failed check with NO_RESPONSE.
                var result2 = new SocketCommand()
                {
                    protcol = "endiancheck",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject() { { "result", false } }
                };
                ProcessSocket(machineid, result2);

                return SendResult.NO_RESPONSE;
            }
            catch (ArgumentNullException)
            {
                // After the restriction check, every exception is reported as result false and
                // returns OFFLINE. The three catch blocks differ only in the exception type they
                // match.
                ms?.Close();
                ss?.Close();
                tcp?.Close();

                var error = new SocketCommand()
                {
                    protcol = "endiancheck",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject() { { "result", false } }
                };
                ProcessSocket(machineid, error);

                return SendResult.OFFLINE;
            }
            catch (SocketException)
            {
                ms?.Close();
                ss?.Close();
                tcp?.Close();

                var error = new SocketCommand()
                {
                    protcol = "endiancheck",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject() { { "result", false } }
                };
                ProcessSocket(machineid, error);

                return SendResult.OFFLINE;
            }
            catch (Exception)
            {
                ms?.Close();
                ss?.Close();
                tcp?.Close();

                var error = new SocketCommand()
                {
                    protcol = "endiancheck",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject() { { "result", false } }
                };
                ProcessSocket(machineid, error);

                return SendResult.OFFLINE;
            }
        }

        /// <summary>
        /// Builds a frame: 0x03, a big-endian length (argument length + 4), a zero byte, the
        /// big-endian command, the type byte, the argument, then a checksum. Example: type 1,
        /// command 2, argument {0, 4} gives length 6 and the nine bytes 03 00 06 00 00 02 01 00 04
        /// before the checksum.
        /// </summary>
        private static byte[] BuildCommand(byte type, ushort cmd, byte[] argument)
        {
            // The length field is a ushort, so the argument must stay under 65532 bytes for the
            // field to be correct. The frame is always argument length + 8 bytes.
            var data_length = (ushort)(argument.Length + 4);
            var data = new byte[data_length + 4];

            data[0] = 0x03;
            data[1] = (byte)((data_length & 0xFF00) >> 8);
            data[2] = (byte)(data_length & 0xFF);
            data[3] = 0;
            data[4] = (byte)((cmd & 0xFF00) >> 8);
            data[5] = (byte)(cmd & 0xFF);
            data[6] = type;

            if (argument.Length >= 1)
            {
                Array.Copy(argument, 0, data, 7, argument.Length);
            }

            byte checksum = 0;
            // Sums indices 0 through data_length + 2, which is every byte except the last. The
            // byte sum wraps modulo 256.
            for (int i = 0; i < data_length + 3; i++)
            {
                checksum += data[i];
            }

            // In the example the bytes sum to 0x10, so the checksum is 0xEF. Adding it makes the
            // whole frame sum to 0xFF, which is the test ParsePacket applies.
            checksum = (byte)(~checksum);

            data[data_length + 3] = checksum;

            return data;
        }

        /// <summary>
        /// Reads the layout BuildCommand writes. Byte 3 equal to 0 sets ack, byte 6 equal to 2 sets
        /// cmdlock, and the payload is data_length - 4 bytes from index 7. The outputs are filled
        /// even when the checksum fails; only the return value says whether all bytes sum to 0xFF.
        /// </summary>
        private static bool ParsePacket(byte[] packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)
        {
            // Eight bytes is the smallest frame: seven header bytes plus the checksum, with no
            // payload.
            if (packet.Length < 8)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = Array.Empty<byte>();
                return false;
            }

            // If the length field claims more bytes than arrived, Array.Copy below throws
            // ArgumentException, and Send's general catch reports that as OFFLINE.
            ushort data_length = (ushort)((packet[1] << 8) | packet[2]);
            if (data_length < 4)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = Array.Empty<byte>();
                return false;
            }

            ack = packet[3] == 0;
            cmd = (ushort)((packet[4] << 8) | packet[5]);
            cmdlock = packet[6] == 2;

            argument = new byte[data_length - 4];
            Array.Copy(packet, 7, argument, 0, data_length - 4);

            byte checksum = 0;
            foreach (byte data in packet)
            {
                checksum += data;
            }

            return checksum == 0xFF;
        }

        /// <summary>
        /// Collects one reply in 256-byte reads until the length field plus 4 bytes have arrived or
        /// the peer closes. The length comes from bytes 1 and 2 of the first read, so that read
        /// must hold at least three bytes. Example: a length field of 8 waits for 12 bytes. A read
        /// timeout throws out of this method.
        /// </summary>
        private static MemoryStream ReadPacket(SslStream stream)
        {
            MemoryStream result = new MemoryStream();
            byte[] recvData = new byte[256];

            int recvLength = 0;
            ushort calcLength = 0;
            do
            {
                var length = stream.Read(recvData, 0, recvData.Length);
                if (length == 0)
                {
                    break;
                }

                result.Write(recvData, 0, length);

                if (calcLength == 0)
                {
                    calcLength = (ushort)((recvData[1] << 8) | recvData[2]);
                }

                recvLength += length;
            } while (recvLength < calcLength + 4);

            return result;
        }
    }
}
