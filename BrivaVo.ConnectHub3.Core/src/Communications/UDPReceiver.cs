/*
 * Listens without end for UDP datagrams on a fixed port on all local addresses, using a background
 * task that the constructor starts. For each datagram it turns the sender's IP address into a
 * machine id through the supplied lookup. It wraps the raw bytes in a "uicommand" SocketCommand
 * and hands it to the supplied processing callback.
 */
using BrivaVo.Common;
using System.Net;
using System.Net.Sockets;

namespace BrivaVo.ConnectHub3.Core.Communications;
public class UDPReceiver
{
    private readonly Action<string, SocketCommand> ProcessSocketCommand;
    private readonly Func<IPAddress, string> GetMachineid;
    private const ushort RECEIVE_PORT = 60501;

    /// <summary>
    /// Both callbacks are stored before the task starts, so the receive loop never sees them unset.
    /// </summary>
    public UDPReceiver(Action<string, SocketCommand> processSocketCommandFunction, Func<IPAddress, string> machineidGetFunction)
    {
        ProcessSocketCommand = processSocketCommandFunction;
        GetMachineid = machineidGetFunction;

        var task = new Task(() =>
        {
            ReceiveThead();
        });
        task.Start();
    }

    private void ReceiveThead()
    {
        // 受信端点を作成
        var localEP = new IPEndPoint(IPAddress.Any, RECEIVE_PORT);
        // 送信元の端点情報を格納するための変数
        var remoteEP = new IPEndPoint(IPAddress.Any, RECEIVE_PORT);
        // UDPクライアントを作成
        var udp = new UdpClient(localEP);

        while (true)
        {
            // データ受信の待ち受け
            // 戻り値：受信したバイト配列
            byte[] buff = udp.Receive(ref remoteEP);
            // Receive has just overwritten remoteEP with the sender's address, so the lookup uses
            // the real source.
            string machineid = GetMachineid(remoteEP.Address);
            SocketCommand socketCommand = new SocketCommand()
            {
                arrivalTime = DateTime.Now,
                protcol = "uicommand",
            };
            socketCommand.data = buff;

            //プロトコルでシーケンスを呼び分ける
            ProcessSocketCommand(machineid, socketCommand);
        }
    }
}
