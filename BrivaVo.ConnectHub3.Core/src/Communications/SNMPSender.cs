/*
 * Queries one MIB value from a device over SNMP and hands the decoded reply to a callback. Send
 * turns the command's dotted "mib" string into a uint array and runs ProcessSend twice, first with
 * an empty community and then with COMPANY_COMMUNITY, and combines the two results. ProcessSend
 * makes up to two SNMPProtocol.Get attempts; on success GetMibData cuts the value bytes out of the
 * raw response, which are decoded as UTF-8 and passed on. Each ProcessSend call reports once, so a
 * single Send can produce two callbacks.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrivaVo.Common.Utility;
using BrivaVo.Common;
using System.Net;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// SNMP送信部
    /// SNMPで送信したタスク
    /// </summary>
    public class SNMPSender : ISender
    {
        /// <summary>
        /// Community sent on the second of the two queries made by Send.
        /// </summary>
        public static readonly string COMPANY_COMMUNITY = "evlebex";

        private readonly Action<string, SocketCommand> _processSocketCommandFunction;
        private readonly Func<string, IPAddress> _ipAddressGetFunction;

        public SNMPSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction)
        {
            _processSocketCommandFunction = processSocketCommandFunction;
            _ipAddressGetFunction = ipAddressGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            return command.protcol == "snmp";
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            IPAddress ipAddress = _ipAddressGetFunction(machineid);
            if (ipAddress.Equals(new IPAddress(new byte[4])))
            {
                return SendResult.OFFLINE;
            }

            if (command.data is Newtonsoft.Json.Linq.JObject jo && jo.ContainsKey("mib"))
            {
                uint[] mibdata = Array.Empty<uint>();
                mibdata = JsonParser.ToObject<string>(jo["mib"])?.Split(".")?.Select(x => Convert.ToUInt32(x))?.ToArray() ?? mibdata;

                // MIBデータ取得時はコミュニティはブランクでリクエスト送信するが、
                // 一部のプリンタは返事が返ってこない場合がある。その場合、rdgを付与して再トライすると返してくれる機種がいる。
                // 空白とrdgは試した順番に依存する可能性があるため暫定対策
                SendResult result = await ProcessSend(machineid, command, ipAddress, mibdata);
                // Both queries always run, even when the first succeeds, so the callback can
                // receive one result per community.
                SendResult result2 = await ProcessSend(machineid, command, ipAddress, mibdata, COMPANY_COMMUNITY);
                if (result == SendResult.NO_ERROR || result2 == SendResult.NO_ERROR)
                {
                    // A2_rop、A2_rwプリンタの場合、A2_ropからは取れずにA2_rwからのみ取れるデータも有る
                    return SendResult.NO_ERROR;
                }
                else if (result == SendResult.COMMAND_ERROR || result2 == SendResult.COMMAND_ERROR)
                {
                    // どちらかがエラーになっていたらエラーにする
                    return SendResult.COMMAND_ERROR;
                }
                else
                {
                    return SendResult.NO_RESPONSE;
                }
            }
            else
            {
                // Data that is not a JObject with a "mib" key is never sent and yields NO_RESPONSE
                // without a callback.
                return SendResult.NO_RESPONSE;
            }
        }

        /// <summary>
        /// Starting n at 3, --n &gt; 0 runs the loop twice, so at most two Get calls are made; a
        /// return of -1 counts as no reply. If both fail, the callback gets a command with only
        /// protcol set and no data.
        /// </summary>
        private Task<SendResult> ProcessSend(string machineid, SocketCommand command, IPAddress ipAddress, uint[] mibdata, string community = "")
        {
            byte[] recvBytes = new byte[1024];
            int n = 3;
            bool success = false;
            int recvByteNum = 0;
            while ((--n) > 0)
            {
                recvByteNum = SNMPProtocol.Get(recvBytes, ipAddress, "get", mibdata, community, 2000, 2000);
                if (recvByteNum != -1)
                {
                    success = true;
                    break;
                }
            }
            if (!success)
            {
                _processSocketCommandFunction(machineid, new SocketCommand() { protcol = command.protcol });
                return Task.FromResult(SendResult.NO_RESPONSE);
            }

            // 受信データからMIBデータを取得しレスポンスポインタに格納する
            byte[] mibBytes = new byte[1024];
            // GetMibData replaces mibBytes through ref with a slice of the received bytes, so the
            // string below is built from that slice alone.
            GetMibData(ref mibBytes, recvBytes, recvByteNum);
            string str = Encoding.UTF8.GetString(mibBytes);
            _processSocketCommandFunction(machineid, new SocketCommand() { protcol = command.protcol, data = str });
            return Task.FromResult(SendResult.NO_ERROR);
        }

        /// <summary>
        /// Walks the response by fixed odd offsets, each shifted by the total so far. Bytes read at
        /// 1, 7, 15, 17 and 21 add their value minus 128 when above 128, and 0 otherwise. Bytes
        /// read at 3, 5, 9, 11, 13 and 19 add their full value. The value starts at 22 plus the
        /// total shift and runs to recvByteNum. Example: recvBytes[1] = 0x81 adds 1, so the next
        /// length is read from index 4.
        /// </summary>
        private void GetMibData(ref byte[] mibBytes, byte[] recvBytes, int recvByteNum)
        {
            // -128は長さのフィールドの長さが1バイト以上のときの処理に使う
            // 0x81 0xff 0x01 ...(データ)
            //  　　　↑です
            int tmp = Convert.ToInt16(recvBytes[1]);
            int lenMesLen = 128 < tmp ? tmp - 128 : 0;
            int lenVerLen = Convert.ToInt16(recvBytes[3 + lenMesLen]);
            int lenMesLenEx = lenMesLen + lenVerLen;
            int lenReqIdLen = Convert.ToInt16(recvBytes[5 + lenMesLenEx]);
            lenMesLenEx += lenReqIdLen;

            tmp = Convert.ToInt16(recvBytes[7 + lenMesLenEx]);
            int lenErrStsLen = 128 < tmp ? tmp - 128 : 0;
            lenMesLenEx += lenErrStsLen;

            int lenErrIndLen = Convert.ToInt16(recvBytes[9 + lenMesLenEx]);
            lenMesLenEx += lenErrIndLen;

            int lenTypeIDLen = Convert.ToInt16(recvBytes[11 + lenMesLenEx]);
            lenMesLenEx += lenTypeIDLen;

            int lenMibLen = Convert.ToInt16(recvBytes[13 + lenMesLenEx]);
            lenMesLenEx += lenMibLen;

            tmp = Convert.ToInt16(recvBytes[15 + lenMesLenEx]);
            int lenMesgLen = 128 < tmp ? tmp - 128 : 0;
            lenMesLenEx += lenMesgLen;

            tmp = Convert.ToInt16(recvBytes[17 + lenMesLenEx]);
            int lenAplTypeLen = 128 < tmp ? tmp - 128 : 0;
            lenMesLenEx += lenAplTypeLen;

            int lenAplLenLen = Convert.ToInt16(recvBytes[19 + lenMesLenEx]);
            lenMesLenEx += lenAplLenLen;

            tmp = Convert.ToInt16(recvBytes[21 + lenMesLenEx]);
            int lenLenLen = 128 < tmp ? tmp - 128 : 0;
            lenMesLenEx += lenLenLen;

            // Example: with no byte above 128 at the long-form positions and the full-value bytes
            // summing to 20, the value starts at index 42.
            int offset = (22 + lenMesLenEx);
            int dataLen = recvByteNum - offset;

            // The slice ends at recvByteNum, so unused bytes of the 1024-byte receive buffer are
            // left out of the decoded string.
            mibBytes = recvBytes[new Range(offset, offset + dataLen)];
        }
    }
}
