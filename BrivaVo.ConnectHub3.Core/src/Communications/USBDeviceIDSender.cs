/*
 * Reads an identification string from a local Windows device, opened by its symbolic name, and
 * hands it to the command processor. Send looks up the device name, opens it with CreateFile and
 * issues one buffered DeviceIoControl request. It closes the handle before reporting. On every
 * path the processor callback is called exactly once with a "usb_deviceid" command, which carries
 * the ASCII result only on success and no data otherwise. The return value separates a missing
 * name (COMMAND_ERROR), an unopenable device or failed request (OFFLINE), and success (NO_ERROR).
 */
using BrivaVo.Common;
using System;
using System.Text;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// USBデバイスIDを処理するクラス
    /// </summary>
    public class USBDeviceIDSender : ISender
    {
        private readonly Action<string, SocketCommand> _processSocketCommandFunction;
        /// <summary>
        /// Maps a machine id to the device path passed to CreateFile; null or empty means no device
        /// is known.
        /// </summary>
        private readonly Func<string, string> _symbolGetFunction;

        private const uint FILE_DEVICE_PARALLEL_PORT = 0x00000016;
        private const byte USB_REMOTE_COMMAND_REQUEST = 0x01;
        /// <summary>
        /// Win32 values for CreateFile; INVALID_HANDLE_VALUE is compared against the handle widened
        /// to 64 bits.
        /// </summary>
        private static uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private static uint GENERIC_READ = 0x80000000;
        private static uint GENERIC_WRITE = 0x40000000;
        private static uint OPEN_EXISTING = 0x00000003;
        private static int INVALID_HANDLE_VALUE = -1;
        private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        private const uint METHOD_BUFFERED = 0x00000000;
        private const uint FILE_ANY_ACCESS = 0x00000000;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern IntPtr CreateFile(string FileName, UInt32 DesiredAccess, UInt32 ShareMode, UInt32 SecurityAttributes, UInt32 CreationDisposition, UInt32 FlagsAndAttributes, int hTemplateFile);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr device, uint dwIoControlCode, IntPtr inBuffer, int inBufferSize, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] outBuffer, int outBufferSize, out int returns, IntPtr overlapped);


        public USBDeviceIDSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, string> symbolGetFunction)
        {
            _processSocketCommandFunction = processSocketCommandFunction;
            _symbolGetFunction = symbolGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            return command.protcol == "usb_deviceid";
        }

        public Task<SendResult> Send(string machineid, SocketCommand command)
        {
            IntPtr printerDevice = IntPtr.Zero;

            var symbol = _symbolGetFunction(machineid);
            if (string.IsNullOrEmpty(symbol))
            {
                var socketCommand = new SocketCommand
                {
                    protcol = "usb_deviceid",
                };
                this._processSocketCommandFunction(machineid, socketCommand);
                return Task.FromResult(SendResult.COMMAND_ERROR);
            }

            // OpenPort already zeroes the handle on failure, so this ClosePort call returns false
            // without reaching CloseHandle.
            if (!this.OpenPort(symbol, out printerDevice))
            {
                this.ClosePort(printerDevice);
                printerDevice = IntPtr.Zero;
                var socketCommand = new SocketCommand
                {
                    protcol = "usb_deviceid",
                };
                this._processSocketCommandFunction(machineid, socketCommand);
                return Task.FromResult(SendResult.OFFLINE);
            }

            // The output buffer holds 0x1000 - 3 = 4093 bytes, the most the request can return.
            int requestLen = 0x1000 - 3;
            byte[] data = new byte[requestLen];

            // CTL_CODE(0x16, 3, 0, 0) = (0x16 << 16) | (3 << 2) = 0x16000C, a buffered, any-access
            // request sent with no input buffer.
            uint In_DW_CTL_CODE = CTL_CODE(FILE_DEVICE_PARALLEL_PORT, 3, METHOD_BUFFERED, FILE_ANY_ACCESS);

            bool res = false;
            res = DeviceIoControl(printerDevice,
                                In_DW_CTL_CODE,
                                IntPtr.Zero,
                                0,
                                data,
                                requestLen,
                                out int responseLen,
                                IntPtr.Zero);
            // The handle is closed before the result is examined, so both outcomes below leave
            // nothing open.
            this.ClosePort(printerDevice);

            if (res)
            {
                // Only the responseLen bytes the driver filled are decoded as ASCII; data is a
                // string here, not a byte array.
                var socketCommand = new SocketCommand
                {
                    protcol = "usb_deviceid",
                    data = Encoding.ASCII.GetString(data, 0, responseLen)
                };
                this._processSocketCommandFunction(machineid, socketCommand);
                return Task.FromResult(SendResult.NO_ERROR);
            }
            else
            {
                var socketCommand = new SocketCommand
                {
                    protcol = "usb_deviceid",
                };
                this._processSocketCommandFunction(machineid, socketCommand);

                return Task.FromResult(SendResult.OFFLINE);
            }
        }

        private bool OpenPort(string symbolicName, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            try
            {
                // Share mode 0 requests exclusive access, and OPEN_EXISTING opens only a device
                // that already exists, never creating one.
                handle = CreateFile(symbolicName, GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);
            }
            catch (Exception)
            {
                handle = IntPtr.Zero;
                return false;
            }

            // CreateFile reports failure as -1 rather than zero, hence this comparison. The handle
            // is reset to zero so that ClosePort later skips it.
            if (handle.ToInt64() == INVALID_HANDLE_VALUE)
            {
                handle = IntPtr.Zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false for a zero handle without a system call; otherwise returns the result of
        /// CloseHandle.
        /// </summary>
        private bool ClosePort(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return false;
            }
            return CloseHandle(handle);
        }

        /// <summary>
        /// Packs the fields as the Windows CTL_CODE macro does: device type in bits 16–31, access
        /// in bits 14–15, function in bits 2–13 and method in bits 0–1.
        /// </summary>
        private static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            return ((deviceType) << 16) | ((access) << 14) | ((function) << 2) | (method);
        }
    }
}
