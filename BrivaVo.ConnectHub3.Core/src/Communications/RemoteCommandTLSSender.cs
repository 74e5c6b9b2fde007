/*
 * Sends a remote command to a device over TLS and reports the outcome back as a "remote" socket
 * command. Send first checks the restricted list, then reads the command's JSON into
 * RemoteCommandData. It connects to port 9500, wraps the socket in an SslStream and runs a request
 * and poll exchange chosen by the request type. Each frame is built by BuildCommand, gathered by
 * ReadPacket and checked by ParsePacket, and replies flagged as locked are retried after a 100 ms
 * pause. Past the restricted check, every return in Send is preceded by a callback carrying a
 * RemoteCommandResponse.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using BrivaVo.Common.Utility;
using System.Security.Authentication;
using System.Threading.Tasks;
using BrivaVo.Common;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public class RemoteCommandTLSSender : ISender
    {
        /// <summary>
        /// Receives each outcome as a SocketCommand with protcol "remote"; Send calls it before
        /// every return except the restricted-machine exit.
        /// </summary>
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress> GetIPAddress;
        /// <summary>
        /// Queried on every Send; a machine id found in the list returns OFFLINE before any parsing
        /// and without a callback.
        /// </summary>
        private readonly Func<List<string>> GetRestrictedMachines;
        public RemoteCommandTLSSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction, Func<List<string>> getRestrictedMachines)
        {
            ProcessSocket = processSocketCommandFunction;
            GetIPAddress = ipAddressGetFunction;
            GetRestrictedMachines = getRestrictedMachines;
        }
        /// <summary>
        /// Selects this sender only by the command's protcol "remote_tls"; the machine id is not
        /// consulted.
        /// </summary>
        public bool IsSupported(string machineid, SocketCommand command)
        {
            return ((command.protcol == "remote_tls"));
        }
        bool ValidateServerCertificate(
            object sender,
            X509Certificate? certificate,
            X509Chain? chain,
            SslPolicyErrors sslPolicyErrors
        )
        {
            return true;
        }

        /// <summary>
        /// Returns NO_ERROR whenever the exchange runs to its end, even when response.Result is
        /// false, so callers must read the delivered response for the device outcome. OFFLINE
        /// covers connect, TLS, timeout and parsing exceptions; COMMAND_ERROR covers bad input and
        /// an all-zero address.
        /// </summary>
        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            // Declared outside the try so the catch blocks can close whichever of these were
            // created before a failure.
            TcpClient tcp = null;
            SslStream ss = null;
            System.IO.MemoryStream ms = null;

            if (GetRestrictedMachines().Contains(machineid))
            {
                return SendResult.OFFLINE;
            }
            RemoteCommandData request;
            // Rejects data that is not a JObject or that deserializes to null; the error response
            // has Cmd 0 and an empty Type because no request fields are available.
            if (command.data is not JObject jo || (request = JsonParser.ToObject<RemoteCommandData>(jo)) == null)
            {
                RemoteCommandResponse error = new RemoteCommandResponse() { Result = false, Cmd = 0, Type = "" };
                SocketCommand cmd = new SocketCommand { protcol = "remote", arrivalTime = DateTimeOffset.Now, data = JsonParser.FromObject<JObject>(error) };
                // The callback hears of the failure even though nothing was sent to the device.
                ProcessSocket(machineid, cmd);
                return SendResult.COMMAND_ERROR;
            }
            // A request also needs a nonempty Type and a nonzero Cmd; Cmd is a ushort, so 0 is the
            // only value ruled out here.
            if (string.IsNullOrEmpty(request.Type) || request.Cmd == 0)
            {
                RemoteCommandResponse error = new RemoteCommandResponse() { Result = false, Cmd = 0, Type = "" };
                SocketCommand cmd = new SocketCommand { protcol = "remote", arrivalTime = DateTimeOffset.Now, data = JsonParser.FromObject<JObject>(error) };
                ProcessSocket(machineid, cmd);
                return SendResult.COMMAND_ERROR;
            }

            try
            {
                IPAddress ipAddress = GetIPAddress(machineid);
                if (ipAddress.Equals(new IPAddress(new byte[4])))
                {
                    RemoteCommandResponse error = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                    SocketCommand cmd = new SocketCommand { protcol = "remote", arrivalTime = DateTimeOffset.Now, data = JsonParser.FromObject<JObject>(error) };
                    ProcessSocket(machineid, cmd);
                    return SendResult.COMMAND_ERROR;
                }
                tcp = new TcpClient();

                /* 非同期接続。第３引数（同期 5 秒）で接続タイムアウトを変更できる。*/
                var arr = tcp.BeginConnect(ipAddress, 9500, null, null);
                // Blocks for up to 5 s; if the connect has not completed, the thrown Exception
                // lands in the general catch and returns OFFLINE. A refused connection surfaces
                // from EndConnect as a SocketException instead.
                bool wait = arr.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                if (!wait)
                {
                    throw new Exception("Failed to connect.");
                }
                tcp.EndConnect(arr);

                //SslStreamを作成
                ss = new SslStream(
                    tcp.GetStream(), false,
                    new RemoteCertificateValidationCallback(ValidateServerCertificate),
                    null
                );
                /* 認証のためのパラメータを指定 */
                var sslOptions = new SslClientAuthenticationOptions
                {
                    /* サーバ認証を行うホスト名 */
                    TargetHost = "Example Devices Inc",
                    /* 認証で使用するSSL/TLSのバージョン 1.2 以上 */
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                };

                /* 受信タイムアウトの設定(1s) */
                ss.ReadTimeout = 1000;
                /* 送信タイムアウトの設定(1s) */
                ss.WriteTimeout = 1000;
                /* クライアントとして認証 */
                ss.AuthenticateAsClient(sslOptions);

                // Cmd and Type echo the request. Result stays false and Argument stays empty
                // unless a branch below receives an unlocked ACK reply.
                RemoteCommandResponse response = new RemoteCommandResponse();
                response.Cmd = request.Cmd;
                response.Type = request.Type;
                // REQ and SET send the request argument as a type 0 frame. GET either polls a
                // status frame directly or sends the command and then polls. Any other Type skips
                // the exchange and still reports a false Result with NO_ERROR.
                switch (request.Type)
                {
                    case "REQ":
                    case "SET":
                        {
                            int repeat = 0;
                            // repeat++ < 10 allows at most 10 attempts; a locked reply waits 100
                            // ms and resends the same frame, so ten locked replies leave Result
                            // false.
                            while (repeat++ < 10)
                            {
                                /* 指令送信 */
                                byte[] req = BuildCommand(0, request.Cmd, request.Argument);
                                // The whole frame is written on every attempt; a write that
                                // exceeds the 1 s WriteTimeout throws and is reported as OFFLINE.
                                ss.Write(req, 0, req.Length);
                                /* 受信データ確認 */
                                ms = ReadPacket(ss);
                                // Copies only ms.Length bytes because GetBuffer returns the whole
                                // backing array, which can be longer than the data written.
                                byte[] rx = new byte[ms.Length];
                                Array.Copy(ms.GetBuffer(), rx, rx.Length);
                                // The reply must pass ParsePacket's length and checksum tests and
                                // carry 0x00 in byte 3 (ack); any failure ends the loop at once
                                // without a retry.
                                if (ParsePacket(rx, out ushort _cmd, out bool ack, out bool _lock, out byte[] arg) == true && ack == true)
                                {
                                    //ヘッダ、サム値 ＯＫ
                                    if (_lock == true)
                                    {
                                        /* 拒否された */
                                        response.Result = false;
                                        await Task.Delay(100);
                                    }
                                    else
                                    {
                                        response.Result = true;
                                        // The reply argument, the bytes between the 7-byte header
                                        // and the checksum, becomes the response data.
                                        response.Argument = new byte[arg.Length];
                                        Array.Copy(arg, 0, response.Argument, 0, arg.Length);
                                        break;
                                    }
                                }
                                else
                                {
                                    response.Result = false;
                                    break;
                                }
                            }
                        }
                        break;
                    case "GET":
                        // These commands need only a type 1 status frame asking for datasize
                        // bytes. 0x0003 is in the list but has no case below, so it asks with
                        // datasize 0.
                        if (new ushort[] { 0x0001, 0x0002, 0x0003, 0x0005, 0x00ED, 0x00EE, 0x00EF }.Contains(request.Cmd))
                        {
                            var datasize = 0;
                            switch (request.Cmd)
                            {
                                case 0x0001: datasize = 8; break;
                                case 0x0002: datasize = 4; break;
                                case 0x0005: datasize = 4; break;
                                case 0x00ED: datasize = 1; break;
                                case 0x00EE: datasize = 2; break;
                                case 0x00EF: datasize = 4; break;
                                default: datasize = 0; break;
                            }
                            int repeat = 0;
                            // Same retry rule as REQ/SET: up to 10 tries with 100 ms after each
                            // locked reply; a bad or non-ack reply leaves Result false.
                            while (repeat++ < 10)
                            {
                                /* ステータス要求 */
                                byte[] statusreq = BuildCommand(1, request.Cmd, [0x00, (byte)datasize]);
                                ss.Write(statusreq, 0, statusreq.Length);
                                /* 受信データ確認 */
                                ms = ReadPacket(ss);
                                byte[] rx2 = new byte[ms.Length];
                                Array.Copy(ms.GetBuffer(), rx2, rx2.Length);
                                if (ParsePacket(rx2, out ushort _cmd2, out bool ack2, out bool _lock2, out byte[] arg2) == true && ack2 == true)
                                {
                                    //ヘッダ、サム値 ＯＫ
                                    if (_lock2 == true)
                                    {
                                        /* 拒否された */
                                        await Task.Delay(100);
                                    }
                                    else
                                    {
                                        response.Result = true;
                                        response.Argument = new byte[arg2.Length];
                                        Array.Copy(arg2, 0, response.Argument, 0, arg2.Length);
                                        break;
                                    }
                                }
                                else
                                {
                                    /* 受信データが間違えている？ */
                                    break;
                                }
                            }
                        }
                        else
                        {
                            /* 長さゼロのパケットを送信 */
                            int repeat = 0;
                            // Set once the device accepts the command with an unlocked ACK; only
                            // then is its completion status polled.
                            bool transmit = false;
                            while (repeat++ < 10)
                            {
                                /* 指令送信 */
                                byte[] req = BuildCommand(0, request.Cmd, request.Argument);
                                ss.Write(req, 0, req.Length);
                                /* 受信データ確認 */
                                ms = ReadPacket(ss);
                                byte[] rx = new byte[ms.Length];
                                Array.Copy(ms.GetBuffer(), rx, rx.Length);
                                if (ParsePacket(rx, out ushort _cmd, out bool ack, out bool _lock, out byte[] arg) == true && ack == true)
                                {
                                    //ヘッダ、サム値 ＯＫ
                                    if (_lock == true)
                                    {
                                        /* 拒否された */
                                        response.Result = false;
                                        await Task.Delay(100);
                                    }
                                    else
                                    {
                                        transmit = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    response.Result = false;
                                    break;
                                }
                            }

                            if (transmit == true)
                            {
                                bool statusok = false;
                                bool stream = false;
                                int datasize = 0;
                                // Polls command 0x0001 with [0x00, 8] for an 8-byte status up to
                                // 100 times. A locked reply or the routing bit waits 100 ms and
                                // polls again. Any other valid reply, or a bad one, ends polling.
                                for (repeat = 0; repeat < 100; repeat++)
                                {
                                    /* 指令送信 */
                                    byte[] req = BuildCommand(1, 0x0001, [0x00, 8]);
                                    ss.Write(req, 0, req.Length);
                                    /* 受信データ確認 */
                                    ms = ReadPacket(ss);
                                    byte[] rx = new byte[ms.Length];
                                    Array.Copy(ms.GetBuffer(), rx, rx.Length);
                                    if (ParsePacket(rx, out ushort _cmd, out bool ack, out bool _lock, out byte[] arg) == true && ack == true)
                                    {
                                        //ヘッダ、サム値 ＯＫ
                                        if (_lock == true)
                                        {
                                            /* 拒否された */
                                            await Task.Delay(100);
                                        }
                                        else
                                        {
                                            // A status shorter than 8 bytes leaves statusok false,
                                            // so nothing more is requested and Result is not set
                                            // to true.
                                            if (arg.Length >= 8)
                                            {
                                                // IsLittle picks the status byte order: with the
                                                // default true the flag byte is arg[4] and the
                                                // length is arg[7]; with false they swap. Example:
                                                // arg[4] = 0x20 with IsLittle true leads to the
                                                // stream read.
                                                if (request.IsLittle)
                                                {
                                                    // Flag 0x40 is tested first, so a status with both
                                                    // 0x40 and 0x20 set keeps polling rather than
                                                    // streaming.
                                                    if ((arg[4] & 0x40) != 0)
                                                    {
                                                        /* routing */
                                                        await Task.Delay(100);
                                                        continue;
                                                    }
                                                    else if ((arg[4] & 0x20) != 0)
                                                    {
                                                        /* ストリーム */
                                                        stream = true;
                                                    }
                                                    else
                                                    {
                                                        /* データ長 */
                                                        datasize = arg[7];
                                                    }
                                                }
                                                else
                                                {
                                                    // Mirror of the branch above, with arg[7] as the
                                                    // flags and arg[4] as the data length.
                                                    if ((arg[7] & 0x40) != 0)
                                                    {
                                                        /* routing */
                                                        await Task.Delay(100);
                                                        continue;
                                                    }
                                                    else if ((arg[7] & 0x20) != 0)
                                                    {
                                                        /* ストリーム */
                                                        stream = true;
                                                    }
                                                    else
                                                    {
                                                        /* データ長 */
                                                        datasize = arg[4];
                                                    }
                                                }
                                                statusok = true;
                                            }
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                if (statusok == true)
                                {
                                    if (stream == true)
                                    {
                                        // loop keeps requesting chunks. reachedEnd is set only
                                        // when a reply's length field is 2 or less, and it alone
                                        // makes the streamed result succeed.
                                        bool loop = true;
                                        bool reachedEnd = false;
                                        // A fresh stream gathers the payload of every chunk in
                                        // place of the last reply buffer.
                                        ms = new System.IO.MemoryStream();
                                        do
                                        {
                                            // Fixed chunk request; its bytes sum to 0xFF (0x03 +
                                            // 0x00 + 0x01 + 0x01 + 0xFA), the same checksum rule
                                            // applied to replies.
                                            byte[] req = [0x03, 0x00, 0x01, 0x01, 0xFA];
                                            ss.Write(req, 0, req.Length);
                                            // recvms, recv and length are reset per chunk, so each
                                            // reply is measured by its own length field.
                                            System.IO.MemoryStream recvms = new System.IO.MemoryStream();
                                            byte[] buff = new byte[256];
                                            int recv = 0;
                                            ushort length = 0;
                                            do
                                            {
                                                // Unlike ReadPacket, this loop tests the length
                                                // field before storing anything, so a length of 2 or
                                                // less ends the stream and keeps nothing from that
                                                // reply.
                                                int len = ss.Read(buff, 0, buff.Length);
                                                if (len == 0)
                                                {
                                                    // A zero-byte read means the peer closed its side;
                                                    // whatever partial chunk was gathered goes on to the
                                                    // checks below.
                                                    break;
                                                }
                                                if (length == 0)
                                                {
                                                    // The length is taken from bytes 1-2 of the first
                                                    // read only; a chunk with length L is complete after
                                                    // L + 4 bytes.
                                                    length = (ushort)(buff[1] << 8 | buff[2]);
                                                }
                                                if (length <= 2)
                                                {
                                                    /* ヘッダーＮＧ */
                                                    reachedEnd = true;
                                                    loop = false;
                                                    break;
                                                }
                                                recv += len;
                                                recvms.Write(buff, 0, len);
                                            } while (recv < (length + 4));

                                            byte[] rx = new byte[recvms.Length];
                                            Array.Copy(recvms.GetBuffer(), rx, rx.Length);
                                            // A chunk shorter than 5 bytes, or one lacking the
                                            // 0x03 start byte or the 0xFF sum, stops the stream
                                            // without reachedEnd, so Result becomes false.
                                            if (rx.Length >= 5)
                                            {
                                                byte sum = 0;
                                                foreach (byte x in rx)
                                                {
                                                    sum = (byte)(sum + x);
                                                }
                                                if (rx[0] == 0x03 && sum == 0xFF)
                                                {
                                                    // Keeps length - 1 bytes from offset 4, leaving out
                                                    // the 4-byte prefix and the trailing checksum.
                                                    // Example: length 10 gives a 14-byte chunk and
                                                    // appends bytes 4 through 12.
                                                    ms.Write(rx, 4, length - 1);
                                                }
                                                else
                                                {
                                                    loop = false;
                                                }
                                            }
                                            else
                                            {
                                                loop = false;
                                            }
                                        } while (loop == true);

                                        if (reachedEnd == true)
                                        {
                                            // The payload is every chunk gathered before the
                                            // short-length reply that ended the stream.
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
                                        // Non-stream completion requests the reported data length
                                        // with command 3 as a type 1 frame, under the same 10-try,
                                        // 100 ms lock rule.
                                        repeat = 0;
                                        while (repeat++ < 10)
                                        {
                                            /* ステータス要求 */
                                            byte[] req = BuildCommand(1, 3, [0x00, (byte)datasize]);
                                            ss.Write(req, 0, req.Length);
                                            /* 受信データ確認 */
                                            ms = ReadPacket(ss);
                                            byte[] rx = new byte[ms.Length];
                                            Array.Copy(ms.GetBuffer(), rx, rx.Length);
                                            if (ParsePacket(rx, out ushort _cmd, out bool ack, out bool _lock, out byte[] arg) == true && ack == true)
                                            {
                                                //ヘッダ、サム値 ＯＫ
                                                if (_lock == true)
                                                {
                                                    /* 拒否された */
                                                    await Task.Delay(100);
                                                }
                                                else
                                                {
                                                    response.Result = true;
                                                    response.Argument = new byte[arg.Length];
                                                    Array.Copy(arg, 0, response.Argument, 0, arg.Length);
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                /* 受信データがおかしい */
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
                // ms holds the last reply or the stream payload; both have already been copied
                // into the response.
                ms?.Close();
                // Half-closes the send side, then reads once, so the socket stays open until the
                // device sends data, closes its side or the 1 s ReadTimeout passes. The
                // IOException from that timeout is swallowed.
                tcp.Client.Shutdown(SocketShutdown.Send);
                byte[] buffer = new byte[1024];
                try
                {
                    ss.Read(buffer, 0, buffer.Length);
                }
                catch (System.IO.IOException)
                {
                }
                ss.Close();
                tcp.Close();
                // The result goes out as protcol "remote", not "remote_tls", and its Result field
                // carries the device outcome.
                SocketCommand cm = new SocketCommand { protcol = "remote", arrivalTime = DateTimeOffset.Now, data = JsonParser.FromObject<JObject>(response) };
                ProcessSocket(machineid, cm);
                return SendResult.NO_ERROR;
            }
            catch (ArgumentNullException)
            {
                // An ArgumentNullException from anywhere in the exchange is reported as OFFLINE,
                // like a connection failure.
                RemoteCommandResponse error = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                SocketCommand cmd = new SocketCommand { protcol = "remote", arrivalTime = DateTimeOffset.Now, data = JsonParser.FromObject<JObject>(error) };
                ProcessSocket(machineid, cmd);
                return SendResult.OFFLINE;
            }
            catch (SocketException)
            {
                /* ざっくり落ち/接続不可 */
                if (tcp != null)
                {
                    // Each object is closed only if it was created before the failure; a
                    // SocketException, such as a refused connection from EndConnect, ends here.
                    tcp.Close();
                }
                if (ss != null)
                {
                    ss.Close();
                }
                if (ms != null)
                {
                    ms.Close();
                }
                RemoteCommandResponse error = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                SocketCommand cmd = new SocketCommand { protcol = "remote", arrivalTime = DateTimeOffset.Now, data = JsonParser.FromObject<JObject>(error) };
                ProcessSocket(machineid, cmd);
                return SendResult.OFFLINE;
            }
            catch (Exception)
            {
                // Catches everything else, including the 5 s connect timeout, TLS handshake
                // failures, read and write timeouts and exceptions from parsing, with the same
                // cleanup and an OFFLINE result.
                if (tcp != null)
                {
                    tcp.Close();
                }
                if (ss != null)
                {
                    ss.Close();
                }
                if (ms != null)
                {
                    ms.Close();
                }
                RemoteCommandResponse error = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                SocketCommand cmd = new SocketCommand { protcol = "remote", arrivalTime = DateTimeOffset.Now, data = JsonParser.FromObject<JObject>(error) };
                ProcessSocket(machineid, cmd);
                return SendResult.OFFLINE;
            }
        }

        /// <summary>
        /// Frames a command as 0x03, a big-endian length, 0x00, the big-endian cmd, the type byte,
        /// the argument and a checksum. The length counts the argument plus 4, and the array is
        /// length + 4 bytes. Example: type 1, cmd 0x0001 and argument [0x00, 0x08] give length 6
        /// and 03 00 06 00 00 01 01 00 08 EC, where EC inverts the byte sum 0x13.
        /// </summary>
        private static byte[] BuildCommand(byte type, ushort cmd, byte[] argument)
        {
            ushort length = (ushort)(argument.Length + 4);
            byte[] req = new byte[length + 4];
            req[0] = 0x03;
            req[1] = (byte)((length & 0xFF00) >> 8);
            req[2] = (byte)(length & 0x00FF);
            req[3] = 0x00;
            req[4] = (byte)((cmd & 0xFF00) >> 8);
            req[5] = (byte)(cmd & 0x00FF);
            req[6] = type;
            if (argument.Length >= 1)
            {
                Array.Copy(argument, 0, req, 7, argument.Length);
            }
            byte sum = 0;
            for (int i = 0; i < (length + 3); i++)
            {
                sum = (byte)(sum + req[i]);
            }
            // Inverting the sum makes all bytes of the frame, checksum included, add up to 0xFF
            // modulo 256; ParsePacket and the stream reader apply the same test to replies.
            sum = (byte)~sum;
            req[length + 3] = sum;

            return req;
        }

        /// <summary>
        /// Returns true only when the packet has at least 8 bytes, a length field of at least 4 and
        /// a byte sum of 0xFF. ack means byte 3 is 0x00 and cmdlock means byte 6 is 0x02. The out
        /// values are filled before the checksum test, and a length field larger than the packet
        /// makes Array.Copy throw, which Send reports as OFFLINE.
        /// </summary>
        private static bool ParsePacket(byte[] packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)
        {
            if (packet.Length < 8)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = [];
                return false;
            }

            ushort length = (ushort)(packet[1] << 8 | packet[2]);
            if (length < 4)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = [];
                return false;
            }

            ack = (packet[3] == 0x00);
            cmd = (ushort)(packet[4] << 8 | packet[5]);
            cmdlock = (packet[6] == 0x02);
            // The argument runs from offset 7 for length - 4 bytes, ending just before the
            // checksum at index length + 3.
            argument = new byte[length - 4];
            Array.Copy(packet, 7, argument, 0, length - 4);

            byte sum = 0;
            // The sum covers the whole received buffer, so any bytes read past the frame's end
            // also count toward it.
            foreach (var x in packet)
            {
                sum = (byte)(sum + x);
            }
            if (sum == 0xFF)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Reads 256-byte chunks until at least length + 4 bytes have arrived, taking the length
        /// from bytes 1-2 of the first chunk. A zero-byte read returns what was gathered, and a
        /// read past ReadTimeout throws. Example: length 6 stops once 10 bytes are in.
        /// </summary>
        private static System.IO.MemoryStream ReadPacket(SslStream stream)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            byte[] buffer = new byte[256];
            int w = 0;
            ushort length = 0;

            do
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n == 0)
                {
                    break;
                }
                if (length == 0)
                {
                    length = (ushort)(buffer[1] << 8 | buffer[2]);
                }
                ms.Write(buffer, 0, n);
                w += n;
            } while (w < (length + 4));

            return ms;
        }

        /// <summary>
        /// Incoming request fields read from the command JSON; isLittle defaults to true when the
        /// key is absent, and the other defaults keep Type and Argument non-null.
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
            public byte[] Argument { get; set; } = [];
        }
        /// <summary>
        /// Outgoing result: cmd and type echo the request, result is the device outcome and
        /// argument holds reply data, which is set only together with result true.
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
            public byte[] Argument { get; set; } = [];
        }
    }
}
