/*
 * Performs the same framed command exchange as the plain TCP sender, but over TLS 1.2 or 1.3 on
 * port 9500. Machines listed by GetRestrictedMachines are refused before any connection is
 * attempted. Send resolves the address, connects with a 5-second limit, completes the TLS
 * handshake synchronously, writes [count][local IPv4][payload] and reads a NUL-terminated reply.
 * After reading, it half-closes the socket and reads once more before closing. "ACK", "NACK" and
 * other replies are then handled like the plain sender, and replies are dispatched with protocol
 * "uicommand". Every exception inside the try becomes OFFLINE.
 */
using BrivaVo.Common;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// UICommandTLSを処理するクラス
    /// </summary>
    public class UICommandTLSSender : ISender
    {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress> GetIPAddress;
        /// <summary>
        /// Consulted on every Send; a listed machine id gets OFFLINE without any network activity.
        /// </summary>
        private readonly Func<List<string>> GetRestrictedMachines;


        public UICommandTLSSender(
            Action<string, SocketCommand> processSocketCommandFunction,
            Func<string, IPAddress> ipAddressGetFunction,
            Func<List<string>> getRestrictedMachines)
        {
            ProcessSocket = processSocketCommandFunction;
            GetIPAddress = ipAddressGetFunction;
            GetRestrictedMachines = getRestrictedMachines;
        }

        public bool IsSupported(string machineid, SocketCommand command)
            => "uicommand_tls".Equals(command.protcol);

        private bool ValidateServerCertificate(
          object sender,
          X509Certificate? certificate,
          X509Chain? chain,
          SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        public Task<SendResult> Send(string machineid, SocketCommand command)
        {
            TcpClient? server = null;
            SslStream? stream = null;
            MemoryStream? response = null;

            // This check runs outside the try, so an exception from GetRestrictedMachines reaches
            // the caller instead of becoming OFFLINE.
            if (GetRestrictedMachines().Contains(machineid))
            {
                return Task.FromResult(SendResult.OFFLINE);
            }

            try
            {
                var send_data = Array.Empty<byte>();
                if (command.data is byte[] byte_data)
                {
                    send_data = byte_data;
                }
                else
                {
                    return Task.FromResult(SendResult.COMMAND_ERROR);
                }

                var ip = GetIPAddress(machineid);
                // The address is checked before a TcpClient exists, so nothing needs closing on
                // this path.
                if (ip.Equals(new IPAddress(new byte[4])))
                {
                    return Task.FromResult(SendResult.OFFLINE);
                }

                server = new TcpClient();
                var ar = server.BeginConnect(ip, 9500, null, null); // 接続開始
                var success = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)); // 接続できるまで待機
                if (!success)
                {
                    throw new Exception("Failed to connect.");
                }
                server.EndConnect(ar);

                // Passing false means closing the SslStream also closes the underlying network
                // stream.
                stream = new SslStream(server.GetStream(), false, new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate), null);

                var options = new SslClientAuthenticationOptions
                {
                    TargetHost = "BrivaVo Corporation",
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                };
                stream.ReadTimeout = 1000;
                stream.WriteTimeout = 1000;
                // The handshake must finish before the write below. A failed handshake throws, and
                // the general catch turns that into OFFLINE.
                stream.AuthenticateAsClient(options);

                // 現在の接続に使用しているローカルエンドポイントの情報を取得する
                var localIp = new IPAddress(new byte[4]);
                if (server.Client.LocalEndPoint is IPEndPoint localEndPoint)
                {
                    localIp = localEndPoint.Address;
                }
                var splString = localIp.MapToIPv4().ToString().Split('.');
                var ipAddress = new byte[] { Byte.Parse(splString[0]), Byte.Parse(splString[1]), Byte.Parse(splString[2]), Byte.Parse(splString[3]) };
                // Same framing as the plain sender: count = payload + 4 as a byte, then the four
                // local address bytes, then the payload. Payloads over 251 bytes make the copies
                // throw.
                var sendNum = (byte)(send_data.Length + ipAddress.Length);
                var buff = new byte[sendNum + 1];
                buff[0] = sendNum;
                ipAddress.CopyTo(buff, 1);
                send_data.CopyTo(buff, 1 + ipAddress.Length);
                stream.Write(buff, 0, buff.Length);

                response = new MemoryStream();
                byte[] readBuffer = new byte[256];
                int received = 0;
                // Here the loop ends only on a zero-length read or when a chunk's last byte is 0;
                // SslStream has no DataAvailable property to test.
                do
                {
                    received = stream.Read(readBuffer, 0, readBuffer.Length);
                    if (received == 0) break;
                    response.Write(readBuffer, 0, received);
                } while (readBuffer[received - 1] != 0);

                // Only response.Length bytes are copied, because GetBuffer can return a longer
                // array.
                byte[] data = new byte[response.Length];

                Array.Copy(response.GetBuffer(), data, data.Length);

                string str = Encoding.UTF8.GetString(data, 0, data.Length);
                str = str.TrimEnd('\0');
                response.Close();
                // The send side is shut down first, and one more read takes in whatever the peer
                // sends while closing before the stream is closed. An IOException from that read,
                // such as a read timeout, is ignored.
                server.Client.Shutdown(SocketShutdown.Send);
                var dummyData = new byte[1024];
                try
                {
                    stream.Read(dummyData, 0, dummyData.Length);
                }
                catch (System.IO.IOException)
                {
                }
                stream.Close();

                server.Close();
                if (str == "ACK")
                {
                    // とくに何もしない
                    return Task.FromResult(SendResult.NO_ERROR);
                }
                else if (str == "NACK")
                {
                    // NACK alters the caller's payload array in place: bit 0x20 of its first byte
                    // is set, 0xFF 0xFF is appended, and the same command object goes back to
                    // ProcessSocket.
                    send_data[0] |= 0b0010_0000;
                    var ackData = new byte[2] { 0xff, 0xff };
                    command.data = send_data.Concat(ackData).ToArray();
                    command.arrivalTime = DateTimeOffset.Now;
                    ProcessSocket(machineid, command);
                    return Task.FromResult(SendResult.NO_ERROR);
                }
                // Other replies drop their final terminator byte and become a new uicommand; an
                // empty reply gives a length of -1 and ends in OFFLINE.
                var resData = new byte[data.Length - 1];
                Array.Copy(data, resData, resData.Length);

                var responseCommand = new SocketCommand
                {
                    protcol = "uicommand",
                    arrivalTime = System.DateTimeOffset.Now,
                    data = resData,
                };

                ProcessSocket(machineid, responseCommand);

                return Task.FromResult(SendResult.NO_ERROR);
            }
            catch (ArgumentNullException)
            {
                // オフラインの場合はここに入ってくる
                return Task.FromResult(SendResult.OFFLINE);
            }
            catch (SocketException)
            {
                // 接続失敗
                server?.Close();
                stream?.Close();
                response?.Close();

                return Task.FromResult(SendResult.OFFLINE);
            }
            catch (Exception)
            {
                server?.Close();
                stream?.Close();
                response?.Close();
                return Task.FromResult(SendResult.OFFLINE);
            }
        }
    }
}
