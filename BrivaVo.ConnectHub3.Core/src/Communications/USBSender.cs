/*
 * Carries one JSON request at a time to a USB device through Windows DeviceIoControl calls. Send
 * converts the command's JObject into a request, resolves the machine id to a device path through
 * the symbol callback, and opens the device exclusively. Depending on the request type, it writes
 * with Set, reads with Get, or writes and then polls until a reply is ready. It then closes the
 * device. Before each return, Send builds a "usb" SocketCommand holding the result and passes it
 * to the processing callback, so callers get the outcome both as that message and as the
 * SendResult value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using System.Runtime.InteropServices;

namespace BrivaVo.ConnectHub3.Core.Communications;
public class USBSender : ISender
{
    /// <summary>
    /// First byte of every input buffer that Get and Set build. The command word follows it, high
    /// byte first.
    /// </summary>
    private const byte USB_REMOTE_COMMAND_REQUEST = 1;
    /// <summary>
    /// Access, creation and attribute flags that OpenPort passes to CreateFile.
    /// </summary>
    private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_DEVICE_UNKNOWN = 0x00000022; // USB・シリアル・ネットワーク・プロトコルドライバ用
    private const uint METHOD_BUFFERED = 0x00000000;     // システムが作成した r0 バッファーで指定されたデバイス I/O メソッド
    private const uint FILE_ANY_ACCESS = 0x00000000;     // 任意のアクセスが許可されるデータのアクセス権
    private const ushort GET_STATUS = 0x0001;            // ステータス取得データ
    private const ushort GET_REQUESTED_DATA = 0x0003;    // 要求したデータの取得
    /// <summary>
    /// Receives the response message for every request, including rejected ones.
    /// </summary>
    private readonly Action<string, SocketCommand> _processSocketCommandFunction;
    /// <summary>
    /// Maps a machine id to the device path for CreateFile. A null or empty result makes Send
    /// reject the request.
    /// </summary>
    private readonly Func<string, string> _symbolGetFunction;

    /// <summary>
    /// GET commands in this list are read with one Get call. Other GET commands are first written
    /// with Set, and their reply is then fetched by polling.
    /// </summary>
    private ushort[] directGetList = { 0x0001, 0x0002, 0x0003, 0x0005, 0x00ed, 0x00ee, 0x00ef };

    public USBSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, string> symbolGetFunction)
    {
        _processSocketCommandFunction = processSocketCommandFunction;
        _symbolGetFunction = symbolGetFunction;
    }

    public bool IsSupported(string machineid, SocketCommand command)
    {
        return command.protcol == "usb";
    }

    /// <summary>
    /// Outcomes: a malformed or incomplete request gives COMMAND_ERROR, a device that cannot be
    /// opened gives OFFLINE, and otherwise NO_ERROR is returned even if the device I/O itself
    /// failed. In that last case the failure appears only as result=false in the published
    /// response.
    /// </summary>
    public async Task<SendResult> Send(string machineid, SocketCommand command)
    {
        IntPtr hPort = IntPtr.Zero;
        string symbolic_name = _symbolGetFunction.Invoke(machineid);
        // Only a JObject payload can be converted. Any other data type, or null, gives null here.
        USBCommandData? req = (command.data as JObject)?.ToObject<USBCommandData>();
        if (req == null)
        {
            USBCommandResponse response2 = new USBCommandResponse()
            {
                Result = false,
                Type = "",
                Cmd = 0x0000,
            };
            SocketCommand socketCommand2 = new SocketCommand()
            {
                protcol = "usb",
                arrivalTime = DateTimeOffset.Now,
                data = response2.FromObject<JObject>(),
            };
            _processSocketCommandFunction.Invoke(machineid, socketCommand2);
            return SendResult.COMMAND_ERROR;
        }

        // A zero command word counts as no request, just like an empty type.
        if (string.IsNullOrEmpty(symbolic_name) || string.IsNullOrEmpty(req.Type) || (req.Cmd == 0x0000))
        {
            // コネクト装置のシンボリック名が見つからないもしくは、要求がないときは失敗を返す
            USBCommandResponse response2 = new USBCommandResponse()
            {
                Result = false,
                Type = "",
                Cmd = 0x0000,
            };
            SocketCommand socketCommand2 = new SocketCommand()
            {
                protcol = "usb",
                arrivalTime = DateTimeOffset.Now,
                data = response2.FromObject<JObject>(),
            };
            _processSocketCommandFunction.Invoke(machineid, socketCommand2);
            return SendResult.COMMAND_ERROR;
        }

        // OpenPort already returns a zero handle on failure, so this ClosePort call closes
        // nothing.
        if (!OpenPort(symbolic_name, out hPort))
        {
            // コネクト装置のポートが見つからないもしくは、ポートをオープン出来ないときは失敗を返す
            ClosePort(hPort);
            hPort = IntPtr.Zero;
            USBCommandResponse response2 = new USBCommandResponse()
            {
                Result = false,
                Type = req.Type,
                Cmd = req.Cmd,
            };
            SocketCommand socketCommand2 = new SocketCommand()
            {
                protcol = "usb",
                arrivalTime = DateTimeOffset.Now,
                data = response2.FromObject<JObject>(),
            };
            _processSocketCommandFunction.Invoke(machineid, socketCommand2);
            return SendResult.OFFLINE;
        }

        // Result starts as true from the class initializer. The branches below only set it to
        // false on failure.
        USBCommandResponse response = new USBCommandResponse();
        response.Cmd = req.Cmd;
        response.Type = req.Type;
        switch (req.Type)
        {
            case "GET":
                if (directGetList.Contains(req.Cmd))
                {
                    if (!Get(hPort, req.Cmd, req.OutBufferSize, out var outArgument))
                    {
                        response.Result = false;
                        break;
                    }

                    if  (outArgument == null)
                    {
                        break;
                    }

                    // The reply is accepted only if Get returned exactly the requested number of
                    // bytes.
                    if (outArgument.Length == req.OutBufferSize)
                    {
                        response.Argument = outArgument;
                        response.Result = true;
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // Two-step read: the command is written first, then the device is asked
                    // whether reply data is ready.
                    if (!Set(hPort, req.Cmd, req.Argument))
                    {
                        response.Result = false;
                        break;
                    }

                    byte[] outArgument = new byte[0];
                    int outSize = 0;
                    int cnt = 0;
                    // Polls GET_STATUS every 100 ms until the 8-byte status reports a nonzero
                    // reply size.
                    do
                    {
                        if (!Get(hPort, GET_STATUS, 8, out var status))
                        {
                            response.Result = false;
                        }
                        else if (status != null && status.Length == 8)
                        {
                            // Status byte 4 holds the length of the pending reply, so outSize
                            // ranges from 0 to 255.
                            outSize = status[4];
                        }

                        // cnt is checked before it is incremented, so the loop gives up when cnt
                        // reaches 101. That is after 101 delays, about 10 seconds.
                        if (cnt > 100)
                        {
                            response.Result = false;
                            break;
                        }
                        cnt++;

                        await Task.Delay(100);

                    }
                    while (outSize == 0);

                    //無限ループ中の処理で、取得が失敗した場合
                    if (cnt > 100)
                    {
                        break;
                    }

                    // Second polling loop: fetches GET_REQUESTED_DATA with the size from the
                    // status, under the same roughly 10-second cap.
                    cnt = 0;
                    do
                    {
                        if (!Get(hPort, GET_REQUESTED_DATA, outSize, out outArgument))
                        {
                            response.Result = false;
                        }
                        else if (outArgument != null && outArgument.Length == outSize)
                        {
                            response.Argument = outArgument;
                            response.Result = true;
                        }

                        if (cnt > 100)
                        {
                            response.Result = false;
                            break;
                        }
                        cnt++;

                        await Task.Delay(100);
                    }
                    while (!((outArgument != null && outArgument.Length == outSize) && (response.Result == true)));
                    outArgument = null;
                }

                break;
            case "SET":
            // SET and REQ both write the command and its argument and wait for no reply data.
            case "REQ":
                if (!Set(hPort, req.Cmd, req.Argument))
                {
                    response.Result = false;
                    break;
                }
                response.Result = true;
                break;
            default:
                break;
        }

        // The device is closed before the response is published, so the exclusive handle is
        // released first.
        ClosePort(hPort);

        SocketCommand socketCommand = new SocketCommand()
        {
            protcol = "usb",
            arrivalTime = DateTimeOffset.Now,
            data = response.FromObject<JObject>(),
        };
        _processSocketCommandFunction.Invoke(machineid, socketCommand);

        return SendResult.NO_ERROR;
    }

    /// <summary>
    /// Sends the 3-byte request header through control function 0x0f and reads the reply into a
    /// buffer of outBufferSize bytes. On success the buffer is trimmed to outBufferSize; on failure
    /// an empty array is returned.
    /// </summary>
    private bool Get(IntPtr handle, ushort cmd, int outBufferSize, out byte[] outArgument)
    {
        // Requests smaller than 3 bytes still get a 4-byte buffer, which is trimmed afterward. For
        // example, outBufferSize 2 allocates 4 bytes and returns the first 2.
        if (outBufferSize < 3)
        {
            outArgument = new byte[4];
        }
        else
        {
            outArgument = new byte[outBufferSize];
        }

        try
        {
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            // Example: cmd 0x00ed becomes {1, 0x00, 0xED}.
            byte[] InBuffer = new byte[] { USB_REMOTE_COMMAND_REQUEST, (byte)(cmd >> 8), (byte)(cmd & 0x00FF) };
            int size = 0;
            // Each element is a byte of size 1, so size equals the buffer length.
            for (int i = 0; i < InBuffer.Length; ++i)
            {
                size += Marshal.SizeOf(InBuffer[i]);
            }

            IntPtr intPtr = Marshal.AllocHGlobal(size);
            Marshal.Copy(InBuffer, 0, intPtr, InBuffer.Length);

            // With device type 0x22, function 0x0f and zeros for method and access, this gives
            // 0x220000 | 0x3C = 0x22003C.
            uint IOCode = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x0f, METHOD_BUFFERED, FILE_ANY_ACCESS);

            bool bSuc = DeviceIoControl(handle,
                        IOCode,
                        intPtr,
                        size,
                        outArgument,
                        outArgument.Length,
                        out int returns,
                        IntPtr.Zero);
            if (bSuc)
            {
                if (outArgument.Length > outBufferSize)
                {
                    byte[] temp = new byte[outBufferSize];
                    Array.Copy(outArgument, 0, temp, 0, outBufferSize);
                    outArgument = temp;
                }

                Marshal.FreeHGlobal(intPtr);
                return true;
            }
            else
            {
                Marshal.FreeHGlobal(intPtr);

                outArgument = System.Array.Empty<byte>();
                return false;
            }
        }
        catch
        {
            outArgument = System.Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Writes the command and its argument through control function 0x0e with no output buffer. Any
    /// exception, such as a null argument, is reported as false.
    /// </summary>
    private bool Set(IntPtr handle, ushort cmd, byte[] inArgument)
    {
        try
        {
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            // 4-byte header (marker, command high byte, command low byte, mode byte 0) followed by
            // the argument bytes. A 2-byte argument gives a 6-byte buffer.
            byte[] InBuffer = new byte[4 + inArgument.Length];
            InBuffer[0] = USB_REMOTE_COMMAND_REQUEST;
            InBuffer[1] = (byte)(cmd >> 8);
            InBuffer[2] = (byte)(cmd & 0x00FF);
            InBuffer[3] = 0; //REQMODE_WITHOUT_REPLY
            Array.Copy(inArgument, 0, InBuffer, 4, inArgument.Length);
            int size = 0;
            for (int i = 0; i < InBuffer.Length; ++i)
            {
                size += Marshal.SizeOf(InBuffer[i]);
            }

            IntPtr intPtr = Marshal.AllocHGlobal(size);
            Marshal.Copy(InBuffer, 0, intPtr, InBuffer.Length);

            // Same packing as in Get, with function 0x0e: 0x220000 | 0x38 = 0x220038.
            uint IOCode = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x0e, METHOD_BUFFERED, FILE_ANY_ACCESS);
            bool bSuc = DeviceIoControl(handle,
                        IOCode,
                        intPtr,
                        size,
                        System.Array.Empty<byte>(),
                        0,
                        out int returns,
                        IntPtr.Zero);
            if (bSuc)
            {
                Marshal.FreeHGlobal(intPtr);
                return true;
            }
            else
            {
                Marshal.FreeHGlobal(intPtr);
                return false;
            }
        }
        catch
        {
            return false;
        }

    }

    #region DLLインポート
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32", SetLastError = true)]
    private static extern IntPtr CreateFile(
        string FileName,
        uint DesiredAccess,
        uint ShareMode,
        uint SecurityAttributes,
        uint CreationDisposition,
        uint FlagsAndAttributes,
        int hTemplateFile
    );

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool DeviceIoControl(
        IntPtr device,
        uint dwIoControlCode,
        IntPtr inBuffer,
        int inBufferSize,
        [MarshalAs(UnmanagedType.LPArray)] byte[] outBuffer,
        int outBufferSize,
        out int returns,
        IntPtr overlapped);
    #endregion

    /// <summary>
    /// Returns true only with a handle that CreateFile accepted. Every failure leaves handle at
    /// IntPtr.Zero, which Get, Set and ClosePort treat as no device.
    /// </summary>
    private bool OpenPort(string symbolicName, out IntPtr handle)
    {
        handle = IntPtr.Zero;
        try
        {
            // Share mode 0 asks for exclusive access, and OPEN_EXISTING opens only a device path
            // that already exists.
            handle = CreateFile(symbolicName, GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);
        }
        catch
        {
            handle = IntPtr.Zero;
            return false;
        }

        if (handle.ToInt64() == INVALID_HANDLE_VALUE)
        {
            handle = IntPtr.Zero;
            return false;
        }

        return true;
    }

    private const int INVALID_HANDLE_VALUE = -1;

    private bool ClosePort(IntPtr handle)
    {
        // The handle comes from CreateFile; none is open when opening failed.
        return handle != IntPtr.Zero && CloseHandle(handle);
    }

    /// <summary>
    /// Packs the four fields as Windows expects for an I/O control code: device type in bits 16 and
    /// up, access in bits 14–15, function in bits 2–13, and method in bits 0–1.
    /// </summary>
    private static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
    {
        return ((deviceType) << 16) | ((access) << 14) | ((function) << 2) | (method);
    }

    /// <summary>
    /// Incoming request shape, read from the command's JObject. Through Newtonsoft, byte arrays are
    /// read from base64 strings.
    /// </summary>
    private class USBCommandData
    {
        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        [JsonProperty("cmd")]
        public ushort Cmd { get; set; }

        [JsonProperty("argument")]
        public byte[] Argument { get; set; } = System.Array.Empty<byte>();

        [JsonProperty("outBufferSize")]
        public int OutBufferSize { get; set; }
    }

    /// <summary>
    /// Published response shape. Cmd and Type echo the request where it was readable, and Argument
    /// holds the reply bytes of a successful GET.
    /// </summary>
    private class USBCommandResponse
    {
        [JsonProperty("cmd")]
        public ushort Cmd { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; } = true;

        [JsonProperty("type")]
        public string Type { get; set; } = string.Empty;

        [JsonProperty("argument")]
        public byte[] Argument { get; set; } = System.Array.Empty<byte>();
    }
}
