/*
 * Builds and sends a single SNMPv1 GET or GETNEXT request over UDP and returns the raw reply bytes
 * without decoding them. Get fills a 1024-byte buffer through MakeSnmpSendPacket and sends it to
 * port 161 of the given IPv4 address on a fresh socket. It then blocks for one datagram within the
 * receive timeout. MakeSnmpSendPacket writes the BER encoding by hand with single-byte lengths, so
 * every length it computes must stay within 0–255. The public constants hold the ASN.1 tags, PDU
 * types, version numbers and error-status codes of that encoding.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public static class SNMPProtocol
    {
        public static readonly byte MAXOID_LEN = 128;
        public static readonly byte ASN_INTEGER = 0x02;
        public static readonly byte ASN_OCTET_STR = 0x04;
        public static readonly byte ASN_NULL = 0x05;
        public static readonly byte ASN_OBJECT_ID = 0x06;
        public static readonly byte ASN_SEQUENCE = 0x10;
        public static readonly byte ASN_CONSTRUCTOR = 0x20;
        /// <summary>
        /// ASN_CONTEXT and ASN_LONG_LEN share the value 0x80. The first is the context-specific tag
        /// class bit; the second is the BER flag for a multi-byte length.
        /// </summary>
        public static readonly byte ASN_CONTEXT = 0x80;
        public static readonly byte ASN_LONG_LEN = 0x80;

        public static readonly byte SNMP_PORT = 161;
        public static readonly short SNMP_MAX_LEN = 1500;
        /// <summary>
        /// Version field values as carried on the wire; 0x01 is the value SNMPv2c messages use.
        /// </summary>
        public static readonly byte SNMP_VERSION_1 = 0x00;
        public static readonly byte SNMP_VERSION_2 = 0x01;
        public static readonly byte SNMP_VERSION_3 = 0x03;
        /// <summary>
        /// Each PDU tag combines the context class bit and the constructed bit with the PDU number.
        /// For example, GET is 0x80 | 0x20 | 0x00 = 0xA0, and GETNEXT is 0xA1.
        /// </summary>
        public static readonly byte SNMP_MSG_GET = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x00);
        public static readonly byte SNMP_MSG_GETNEXT = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x01);
        public static readonly byte SNMP_MSG_GETRESPONSE = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x02);
        public static readonly byte SNMP_MSG_SET = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x03);
        public static readonly byte SNMP_MSG_GETBULK = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x05);
        public static readonly byte SNMP_MSG_INFORMREQUEST = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x06);
        public static readonly byte SNMP_MSG_SNMPV2_TRAP = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x07);
        public static readonly byte SNMP_MSG_REPORT = Convert.ToByte(ASN_CONTEXT | ASN_CONSTRUCTOR | 0x08);

        public static readonly string DEFAULT_COMMUNITY = "public";

        /// <summary>
        /// SNMP error-status values as they appear in a response PDU; MAX_SNMP_ERR equals the
        /// highest of them.
        /// </summary>
        public static readonly byte SNMP_ERR_NOERROR = 0;
        public static readonly byte SNMP_ERR_TOOBIG = 1;
        public static readonly byte SNMP_ERR_NOSUCHNAME = 2;
        public static readonly byte SNMP_ERR_BADVALUE = 3;
        public static readonly byte SNMP_ERR_READONLY = 4;
        public static readonly byte SNMP_ERR_GENERR = 5;
        public static readonly byte MAX_SNMP_ERR = 5;

        /// <summary>
        /// Returns the number of bytes written into response, or -1 when sending or receiving
        /// raises a SocketException, which includes the receive timeout expiring. Timeouts are in
        /// milliseconds, and response must be large enough for the reply datagram. Only an empty
        /// community is replaced by the default.
        /// </summary>
        public static int Get(byte[] response, IPAddress ipAddress, string request, uint[] mibdata, string community, int sendtimeout = 2000, int recvtimeout = 2000)
        {
            var packet = new byte[1024];
            if (community == "")
            {
                community = DEFAULT_COMMUNITY;
            }
            int packetLength = MakeSnmpSendPacket(packet, request, mibdata, community);
            using Socket sendingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, sendtimeout);
            sendingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, recvtimeout);
            // The reply is read from the same socket, so the agent's answer must come back to the
            // local port that the send used.
            IPEndPoint sendingEndPoint = new IPEndPoint(ipAddress, SNMP_PORT);
            EndPoint senderEndPoint = sendingEndPoint;

            try
            {
                sendingSocket.SendTo(packet, packetLength, SocketFlags.None, sendingEndPoint);
            }
            catch (SocketException)
            {
                packet[0] = 0xff;
                return -1;
            }

            int receiveLength;
            try
            {
                // Only one datagram is read, and its length is the return value.
                receiveLength = sendingSocket.ReceiveFrom(response, ref senderEndPoint);
            }
            catch (SocketException)
            {
                packet[0] = 0xff;
                return -1;
            }

            return receiveLength;
        }

        /// <summary>
        /// Writes a complete SNMPv1 message into packet from index 0 and returns its total length:
        /// 29 fixed bytes plus the community and encoded OID lengths. mibdata needs at least two
        /// arcs. A request of "get" yields a GET PDU, and any other string yields GETNEXT.
        /// </summary>
        public static int MakeSnmpSendPacket(byte[] packet, string request, uint[] mibdata, string community)
        {
            // BER packs the first two arcs into one byte as first*40 + second, so 1.3 becomes 43
            // (0x2B); the cast keeps only the low 8 bits.
            List<byte> oidbody = new List<byte>
            {
                (byte)(mibdata[0] * 40 + mibdata[1])
            };

            // Each further arc is written in base 128, most significant group first, with bit 0x80
            // set on every byte but the last. For example, 300 gives 0x2C and then 0x02 with the
            // flag, so tmp = [0x2C, 0x82], which is reversed to 0x82 0x2C. Zero still emits one
            // byte, because the loop body runs before the test.
            for (int i = 2; i < mibdata.Length; i++)
            {
                var tmp = new List<byte>();
                uint num = mibdata[i];
                var isContinuation = false;
                do
                {
                    byte working = (byte)(num % 128);
                    if (isContinuation)
                    {
                        working |= 0x80;
                    }

                    tmp.Add(working);
                    num /= 128;
                    isContinuation = true;
                } while (num > 0);

                tmp.Reverse();
                oidbody.AddRange(tmp);
            }

            byte[] oid = oidbody.ToArray();
            var OID_len = oid.Length;
            var communityArray = System.Text.Encoding.ASCII.GetBytes(community);
            var communityLen = communityArray.Length;
            // Total size: 2 outer header + 3 version + 2 + community + 2 PDU header + 6 request id
            // + 3 + 3 error fields + 2 + 2 binding headers + 2 + OID + 2 NULL = 29 + community +
            // OID.
            var length = 17 + 12 + communityLen + OID_len;

            var packetCounter = 0;
            packet[packetCounter++] = (byte)(ASN_SEQUENCE | ASN_CONSTRUCTOR);
            // The outer length excludes its own two header bytes. Convert.ToByte throws
            // OverflowException above 255, so community plus OID may total at most 228 bytes.
            packet[packetCounter++] = Convert.ToByte(length - 2);

            // Version
            packet[packetCounter++] = ASN_INTEGER;
            packet[packetCounter++] = 1;
            packet[packetCounter++] = SNMP_VERSION_1;

            // Community
            packet[packetCounter++] = ASN_OCTET_STR;
            packet[packetCounter++] = Convert.ToByte(communityLen);

            for (var i = 0; i < communityArray.Length; i++)
            {
                packet[packetCounter++] = communityArray[i];
            }

            // Request type
            if (request == "get")
            {
                packet[packetCounter++] = SNMP_MSG_GET;
            }
            else
            {
                packet[packetCounter++] = SNMP_MSG_GETNEXT;
            }

            // The PDU length counts everything after this byte: request id 6, error status 3,
            // error index 3, and the binding list 2 + 6 + OID, which is 20 + OID.
            packet[packetCounter++] = Convert.ToByte(20 + OID_len);

            // The current process id serves as the request id and is written big-endian in four
            // bytes, so every request from this process carries the same id.
            var requestId = (uint)Process.GetCurrentProcess().Id;

            // Request Id
            packet[packetCounter++] = ASN_INTEGER;
            packet[packetCounter++] = 4;
            packet[packetCounter++] = (byte)((requestId >> 24) & 0xff);
            packet[packetCounter++] = (byte)((requestId >> 16) & 0xff);
            packet[packetCounter++] = (byte)((requestId >> 8) & 0xff);
            packet[packetCounter++] = (byte)(requestId & 0xff);

            // Error status
            packet[packetCounter++] = ASN_INTEGER;
            packet[packetCounter++] = 1;
            packet[packetCounter++] = 0;

            // Error index
            packet[packetCounter++] = ASN_INTEGER;
            packet[packetCounter++] = 1;
            packet[packetCounter++] = 0;

            // Start of variable bindings
            packet[packetCounter++] = (byte)(ASN_SEQUENCE | ASN_CONSTRUCTOR);
            // The list holds one binding of 2 header bytes + OID + NULL, i.e. 6 + OID bytes; the
            // binding's own length is 2 less.
            packet[packetCounter++] = Convert.ToByte(6 + OID_len);

            // Variable binding
            packet[packetCounter++] = (byte)(ASN_SEQUENCE | ASN_CONSTRUCTOR);
            packet[packetCounter++] = Convert.ToByte(6 + OID_len - 2);
            packet[packetCounter++] = ASN_OBJECT_ID;
            packet[packetCounter++] = Convert.ToByte(OID_len);
            for (int i = 0; i < OID_len; i++)
            {
                packet[packetCounter++] = oid[i];
            }

            // A zero-length NULL is the placeholder value a GET or GETNEXT binding carries.
            packet[packetCounter++] = ASN_NULL;
            packet[packetCounter++] = 0;

            // length equals packetCounter at this point, so the returned count is exactly the
            // number of bytes written.
            return length;
        }
    }
}
