/*
 * Runs a remote command described by a JSON request against a machine over plain TCP. It reports a
 * RemoteCommandResponse, converted to a JObject, through ProcessSocket with protcol "remote". Send
 * validates the request, connects with a five-second limit, then exchanges frames built by
 * BuildCommand and read by ReadPacket and ParsePacket, retrying while the peer answers locked. REQ
 * and SET send the argument and return the reply payload. GET either reads a fixed-size value for
 * a few listed commands, or triggers the command, polls a status word, and fetches the data in one
 * read or in streamed segments.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public class RemoteCommandSender : ISender
    {
        /// <summary>
        /// Each Send calls this exactly once on every path that returns.
        /// </summary>
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress> GetIPAddress;

        /// <summary>
        /// The request read from command.data has cmd, type, argument and isLittle. Newtonsoft
        /// reads the byte[] argument from a base64 string. isLittle defaults to true and is used
        /// only when decoding the status word in the generic GET path.
        /// </summary>
        private class RemoteCommandData
        {
            [JsonProperty("cmd")]
            public ushort Cmd { get; set; }

            [JsonProperty("isLittle")]
            public bool IsLittle { get; set; } = true;

            [JsonProperty("type")]
            public string Type { get; set; } = string.Empty;

            [JsonProperty("argument")]
            public byte[] Argument { get; set; } = Array.Empty<byte>();
        }

        /// <summary>
        /// Reply passed to ProcessSocket. Cmd and Type echo the request, Result stays false unless
        /// an exchange succeeds, and Argument holds the returned payload.
        /// </summary>
        private class RemoteCommandResponse
        {
            [JsonProperty("cmd")]
            public ushort Cmd { get; set; }

            [JsonProperty("result")]
            public bool Result { get; set; } = false;

            [JsonProperty("type")]
            public string Type { get; set; } = string.Empty;

            [JsonProperty("argument")]
            public byte[] Argument { get; set; } = Array.Empty<byte>();
        }

        public RemoteCommandSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction)
        {
            ProcessSocket = processSocketCommandFunction;
            GetIPAddress = ipAddressGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            return Equals(command.protcol, "remote");
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            TcpClient? tcp = null;
            NetworkStream? ns = null;
            MemoryStream? ms = null;

            // If data is not a JObject, or converting it does not give a RemoteCommandData, a
            // response with Cmd 0 and empty Type is reported and COMMAND_ERROR returned.
            if (command.data is not JObject req || JsonParser.ToObject<RemoteCommandData>(req) is not RemoteCommandData request)
            {
                var error0 = new RemoteCommandResponse()
                {
                    Result = false,
                    Cmd = 0,
                    Type = string.Empty,
                };
                var error = new SocketCommand()
                {
                    protcol = "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = JsonParser.FromObject<JObject>(error0)
                };
                ProcessSocket(machineid, error);
                return SendResult.COMMAND_ERROR;
            }

            // Command 0 and an empty type are rejected the same way, before any connection is
            // made.
            if (string.IsNullOrEmpty(request.Type) || request.Cmd == 0)
            {
                var error0 = new RemoteCommandResponse()
                {
                    Result = false,
                    Cmd = 0,
                    Type = string.Empty,
                };
                var error = new SocketCommand()
                {
                    protcol = "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = JsonParser.FromObject<JObject>(error0)
                };
                ProcessSocket(machineid, error);
                return SendResult.COMMAND_ERROR;
            }

            try
            {
                tcp = new TcpClient();
                var ipaddr = GetIPAddress(machineid);
                if (ipaddr.Equals(new IPAddress(new byte[] { 0, 0, 0, 0 })))
                {
                    var error0 = new RemoteCommandResponse()
                    {
                        Result = false,
                        Cmd = request.Cmd,
                        Type = request.Type,
                    };
                    var error = new SocketCommand()
                    {
                        protcol = "remote",
                        arrivalTime = DateTimeOffset.Now,
                        data = JsonParser.FromObject<JObject>(error0)
                    };
                    tcp.Close();
                    ProcessSocket(machineid, error);
                    return SendResult.COMMAND_ERROR;
                }

                // Connect time is limited to five seconds. A timeout throws, and the general catch
                // reports that as OFFLINE.
                var result = tcp.BeginConnect(ipaddr, 9500, null, null);
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                if (!success)
                {
                    throw new Exception("Failed to connect.");
                }
                tcp.EndConnect(result);

                ns = tcp.GetStream();
                // With one-second timeouts, a peer that stops answering makes Read throw
                // IOException, which is reported as OFFLINE.
                ns.ReadTimeout = 1000;
                ns.WriteTimeout = 1000;

                // Result starts false, so a path below that never sets it reports failure, while
                // Send still returns NO_ERROR.
                RemoteCommandResponse response = new()
                {
                    Cmd = request.Cmd,
                    Type = request.Type,
                };
                // A type other than REQ, SET or GET does nothing here and is reported with Result
                // false.
                switch (request.Type)
                {
                    // REQ and SET send a type 0 frame with the caller's argument and return the
                    // payload of the acknowledging reply.
                    case "REQ":
                    case "SET":
                        {
                            var repeat = 0;
                            // Only a locked reply retries, 100 ms later, at most 10 times. An
                            // unparseable or unacknowledged reply stops at once with Result false,
                            // and so do ten locked replies in a row.
                            while (repeat++ < 10)
                            {
                                byte[] request2 = BuildCommand(0, request.Cmd, request.Argument);
                                ns.Write(request2, 0, request2.Length);
                                ms = ReadPacket(ns);
                                var buffer = new byte[ms.Length];
                                Array.Copy(ms.GetBuffer(), buffer, buffer.Length);
                                if (ParsePacket(buffer, out ushort checkcmd, out bool ack, out bool cmdlock, out byte[] data))
                                {
                                    if (ack)
                                    {
                                        if (cmdlock)
                                        {
                                            response.Result = false;
                                            await Task.Delay(100);
                                            continue;
                                        }
                                        response.Result = true;
                                        response.Argument = new byte[data.Length];
                                        Array.Copy(data, 0, response.Argument, 0, data.Length);
                                        break;
                                    }
                                }
                                response.Result = false;
                                break;
                            }
                        }
                        break;
                    case "GET":
                        // These commands are read directly with a type 1 frame whose argument is
                        // {0, datasize}. Example: command 238 sends {0, 2}.
                        if (new ushort[] { 1, 2, 3, 5, 237, 238, 239 }.Contains(request.Cmd))
                        {
                            // Command 3 is in the list but has no entry in this table, so it falls
                            // to the default and is sent with size 0.
                            byte datasize = request.Cmd switch
                            {
                                1 => 8,
                                2 => 4,
                                5 => 4,
                                237 => 1,
                                238 => 2,
                                239 => 4,
                                _ => 0,
                            };
                            var repeat = 0;
                            // Retries only while the reply is locked. After 10 locked replies or
                            // any other failure, Result keeps its initial false.
                            while (repeat++ < 10)
                            {
                                byte[] request2 = BuildCommand(1, request.Cmd, new byte[] { 0, datasize });
                                ns.Write(request2, 0, request2.Length);
                                ms = ReadPacket(ns);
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
                                        response.Result = true;
                                        response.Argument = new byte[data.Length];
                                        Array.Copy(data, 0, response.Argument, 0, data.Length);
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                        else
                        {
                            // Any other GET is a two-step exchange. First the command itself goes
                            // out as a type 0 frame with the caller's argument, and only an
                            // acknowledged, unlocked reply sets transmit.
                            var repeat = 0;
                            bool transmit = false;
                            while (repeat++ < 10)
                            {
                                byte[] request2 = BuildCommand(0, request.Cmd, request.Argument);
                                ns.Write(request2, 0, request2.Length);
                                ms = ReadPacket(ns);
                                var buffer = new byte[ms.Length];
                                Array.Copy(ms.GetBuffer(), buffer, buffer.Length);
                                if (ParsePacket(buffer, out ushort checkcmd, out bool ack, out bool cmdlock, out byte[] data))
                                {
                                    if (ack)
                                    {
                                        if (cmdlock)
                                        {
                                            response.Result = false;
                                            await Task.Delay(100);
                                            continue;
                                        }
                                        transmit = true;
                                        break;
                                    }
                                }
                                response.Result = false;
                                break;
                            }
                            // If the first step failed, nothing more is sent and Result stays
                            // false.
                            if (transmit)
                            {
                                bool statusok = false;
                                bool stream = false;
                                byte datasize = 0;
                                repeat = 0;
                                // Polls command 1 for 8 bytes, up to 100 times, waiting 100 ms
                                // after each locked or busy reply.
                                while (repeat++ < 100)
                                {
                                    byte[] request2 = BuildCommand(1, 1, new byte[] { 0, 8 });
                                    ns.Write(request2, 0, request2.Length);
                                    ms = ReadPacket(ns);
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
                                            // A status payload shorter than 8 bytes ends polling
                                            // without statusok, so Result stays false.
                                            if (data.Length < 8)
                                            {
                                                break;
                                            }
                                            // Bytes 4 to 7 hold a 32-bit word with flags in its
                                            // low byte and a size in its high byte; isLittle says
                                            // which end byte 4 is. Flag 0x40 makes it poll again,
                                            // 0x20 selects the segmented read, and otherwise the
                                            // high byte becomes datasize. Example: isLittle true,
                                            // data[4] = 0x00 and data[7] = 0x10 give datasize 16.
                                            if (request.IsLittle)
                                            {
                                                if ((data[4] & 0x40) != 0)
                                                {
                                                    await Task.Delay(100);
                                                    continue;
                                                }
                                                if ((data[4] & 0x20) != 0)
                                                {
                                                    stream = true;
                                                }
                                                else
                                                {
                                                    datasize = data[7];
                                                }
                                            }
                                            else
                                            {
                                                if ((data[7] & 0x40) != 0)
                                                {
                                                    await Task.Delay(100);
                                                    continue;
                                                }
                                                if ((data[7] & 0x20) != 0)
                                                {
                                                    stream = true;
                                                }
                                                else
                                                {
                                                    datasize = data[4];
                                                }
                                            }
                                            statusok = true;
                                            break;
                                        }
                                    }
                                    // An unparseable or unacknowledged status reply ends polling
                                    // at once, without statusok.
                                    break;
                                }
                                if (statusok)
                                {
                                    if (stream)
                                    {
                                        /* SEGMENTED READ */
                                        bool streaming = true;
                                        // reachedEnd is set only when a reply's length field is 2
                                        // or less. A bad segment stops the loop with reachedEnd
                                        // false, and Result becomes false.
                                        bool reachedEnd = false;
                                        // ms now collects the payloads of every segment received.
                                        ms = new MemoryStream();
                                        do
                                        {
                                            // A fixed five-byte frame with length field 1. Its
                                            // bytes 3 + 0 + 1 + 1 + 0xFA already sum to 0xFF, the
                                            // same checksum rule BuildCommand follows.
                                            byte[] streamRequest = new byte[] { 0x03, 0, 0x01, 0x01, 0xfa };
                                            ns.Write(streamRequest, 0, streamRequest.Length);

                                            MemoryStream recvStream = new MemoryStream();
                                            byte[] recvData = new byte[256];

                                            int recvLength = 0;
                                            ushort calcLength = 0;
                                            // Reads until nothing is queued and at least
                                            // calcLength + 4 bytes have arrived, or until the peer
                                            // closes.
                                            do
                                            {
                                                var length = ns.Read(recvData, 0, recvData.Length);
                                                if (length == 0)
                                                {
                                                    break;
                                                }

                                                if (calcLength == 0)
                                                {
                                                    // The end-marker reply is not written to recvStream.
                                                    // The buffer check below then finds fewer than 5
                                                    // bytes, and streaming is already false.
                                                    calcLength = (ushort)((recvData[1] << 8) | recvData[2]);
                                                    if (calcLength <= 2)
                                                    {
                                                        reachedEnd = true;
                                                        streaming = false;
                                                        break;
                                                    }
                                                }

                                                recvLength += length;
                                                recvStream.Write(recvData, 0, length);
                                            } while (ns.DataAvailable || recvLength < calcLength + 4);

                                            // GetBuffer may be longer than the data written, so
                                            // only recvStream.Length bytes are taken.
                                            byte[] buffer = new byte[recvStream.Length];
                                            Array.Copy(recvStream.GetBuffer(), buffer, buffer.Length);

                                            // A segment must be at least 5 bytes long, start with
                                            // 0x03, and have all received bytes sum to 0xFF.
                                            if (buffer.Length >= 5)
                                            {
                                                byte checksum = 0;
                                                foreach (byte data in buffer)
                                                {
                                                    checksum += data;
                                                }

                                                if ((buffer[0] == 3) && (checksum == 0xFF))
                                                {
                                                    // Keeps the bytes between the 4-byte header and the
                                                    // checksum. Example: calcLength 10 means a 14-byte
                                                    // frame, so indices 4 to 12 are copied, 9 bytes.
                                                    ms.Write(buffer, 4, calcLength - 1);
                                                }
                                                else
                                                {
                                                    streaming = false;
                                                }
                                            }
                                            else
                                            {
                                                streaming = false;
                                            }
                                        } while (streaming);
                                        if (reachedEnd)
                                        {
                                            // Segments are joined in arrival order to form
                                            // Argument.
                                            response.Result = true;
                                            response.Argument = new byte[ms.Length];
                                            Array.Copy(ms.GetBuffer(), response.Argument, response.Argument.Length);
                                        }
                                        else
                                        {
                                            response.Result = false;
                                        }
                                    }
                                    else
                                    {
                                        // Non-streamed data is fetched with command 3, passing the
                                        // datasize taken from the status word. It retries only on
                                        // locked replies, up to 10 times.
                                        repeat = 0;
                                        while (repeat++ < 10)
                                        {
                                            byte[] request3 = BuildCommand(1, 3, new byte[] { 0, datasize });
                                            ns.Write(request3, 0, request3.Length);
                                            ms = ReadPacket(ns);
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
                                                    response.Result = true;
                                                    response.Argument = new byte[data.Length];
                                                    Array.Copy(data, 0, response.Argument, 0, data.Length);
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }

                tcp.Close();
                ns.Close();
                ms?.Close();

                // The response is reported and NO_ERROR returned whenever the exchange ends
                // without an exception, even when Result is false.
                var result2 = new SocketCommand()
                {
                    protcol = "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = JsonParser.FromObject<JObject>(response)
                };
                ProcessSocket(machineid, result2);

                return SendResult.NO_ERROR;
            }
            catch (ArgumentNullException)
            {
                // Every exception after validation is reported with the request's Cmd and Type and
                // Result false, and returns OFFLINE.
                var error0 = new RemoteCommandResponse()
                {
                    Result = false,
                    Cmd = request.Cmd,
                    Type = request.Type,
                };
                var error = new SocketCommand()
                {
                    protcol = "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = JsonParser.FromObject<JObject>(error0)
                };
                ProcessSocket(machineid, error);

                return SendResult.OFFLINE;
            }
            catch (SocketException)
            {
                // The null checks cover failures that happen before the stream or a MemoryStream
                // exists.
                tcp?.Close();
                ns?.Close();
                ms?.Close();

                var error0 = new RemoteCommandResponse()
                {
                    Result = false,
                    Cmd = request.Cmd,
                    Type = request.Type,
                };
                var error = new SocketCommand()
                {
                    protcol = "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = JsonParser.FromObject<JObject>(error0)
                };
                ProcessSocket(machineid, error);

                return SendResult.OFFLINE;
            }
            catch (Exception)
            {
                tcp?.Close();
                ns?.Close();
                ms?.Close();

                var error0 = new RemoteCommandResponse()
                {
                    Result = false,
                    Cmd = request.Cmd,
                    Type = request.Type,
                };
                var error = new SocketCommand()
                {
                    protcol = "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = JsonParser.FromObject<JObject>(error0)
                };
                ProcessSocket(machineid, error);

                return SendResult.OFFLINE;
            }
        }

        /// <summary>
        /// Uses the same frame layout and checksum as the TLS sender's BuildCommand. Example: type
        /// 0, cmd 5 and an empty argument give 03 00 04 00 00 05 00. Those bytes sum to 0x0C, so
        /// the checksum is 0xF3, and the eight bytes together sum to 0xFF.
        /// </summary>
        private static byte[] BuildCommand(byte type, ushort cmd, byte[] argument)
        {
            // The length field is a ushort, so the argument must stay under 65532 bytes for it to
            // be correct.
            var data_length = (ushort)(argument.Length + 4);
            var data = new byte[data_length + 4];

            data[0] = 0x03;
            data[1] = (byte)((data_length & 0xFF00) >> 8);
            data[2] = (byte)(data_length & 0xFF);
            data[3] = 0;
            data[4] = (byte)((cmd & 0xFF00) >> 8);
            data[5] = (byte)(cmd & 0xFF);
            data[6] = type;

            // An empty argument copies nothing, leaving an 8-byte frame with length field 4.
            if (argument.Length >= 1)
            {
                Array.Copy(argument, 0, data, 7, argument.Length);
            }

            byte checksum = 0;
            for (int i = 0; i < data_length + 3; i++)
            {
                checksum += data[i];
            }

            checksum = (byte)(~checksum);

            data[data_length + 3] = checksum;

            return data;
        }

        /// <summary>
        /// Mirrors BuildCommand. Byte 3 equal to 0 sets ack, byte 6 equal to 2 sets cmdlock, and
        /// data_length - 4 payload bytes are taken from index 7. It returns true only when every
        /// byte of packet sums to 0xFF modulo 256.
        /// </summary>
        private static bool ParsePacket(byte[] packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)
        {
            // Eight bytes is the smallest frame: seven header bytes and the checksum.
            if (packet.Length < 8)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = Array.Empty<byte>();
                return false;
            }

            // A length larger than the bytes received makes Array.Copy throw ArgumentException,
            // which Send's general catch reports as OFFLINE.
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
        /// Appends 256-byte reads until nothing more is queued and the length field plus 4 bytes
        /// have arrived, or until the peer closes. The length comes from bytes 1 and 2 of the first
        /// read. Example: a length field of 6 waits for 10 bytes. A read timeout throws IOException
        /// out to Send.
        /// </summary>
        private static MemoryStream ReadPacket(NetworkStream ns)
        {
            MemoryStream result = new();
            byte[] recvData = new byte[256];

            int recvLength = 0;
            ushort calcLength = 0;
            do
            {
                var length = ns.Read(recvData, 0, recvData.Length);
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
            } while (ns.DataAvailable || recvLength < calcLength + 4);

            return result;
        }
    }
}
