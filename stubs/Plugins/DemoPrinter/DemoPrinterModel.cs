/*
 * Stands in for a vendor printer-model plug-in (DEMO.dll): the model of the DEMO printers (machine
 * ids "DEMO_<serial>"), built by PrinterCommander through the six-argument constructor. Once it has
 * an address it polls the printer every 10 seconds with SocketCommands put on the send queue it was
 * given: an "endiancheck_tls" probe chooses TLS and the byte order (a printer without TLS is read
 * plain, byte order from a remote GET of cmd 2), a remote GET of cmd 1 gives the display status,
 * remote GET_VALUE (0x0100) reads "machineid", "VER" and "SECURITY", and an SNMP GET of sysName gives
 * "HOSTNAME". Replies come back through ProcessSocketCommand into the model's PrinterParameter;
 * ConnectionStatus, DisplayStatus and every parameter raise their change. Requests
 * {"key":"COMMAND","value":{"type":...,"argument":{...}}}: Initialize reads every value (remote
 * GET_ALL, 0x0102), Sync has the printer push its state to the hub's UDP receiver (UI command 0x02)
 * and answers when the push arrives, PatchSettings {"settings":{name:value}} and SVModeProtect
 * {"protect":bool} write values (remote SET_VALUE, 0x0101), PostRemoteCommand {"cmd","type",
 * "argument"} passes one remote command through, PostOperation {"operation":"Refresh"} polls at
 * once. A model that hears nothing back for a minute (dropped from the hub's list) stops polling.
 * Its machine image is a placeholder PNG; its default module is NotificationUtility.dll.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.DemoPrinter
{
    public sealed class DemoPrinterModel : EthernetModel
    {
        private const string MODEL = "DEMO", MODULE = "NotificationUtility.dll", SYSNAME_OID = "1.3.6.1.2.1.1.5.0";
        private const ushort CMD_STATUS = 1, CMD_BYTE_ORDER = 2, GET_VALUE = 0x0100, SET_VALUE = 0x0101, GET_ALL = 0x0102;
        private const byte UI_SYNC = 0x02, UI_STATE = 0x82, UI_NACK = 0x20;
        private static readonly string[] PolledValues = ["machineid", "VER", "SECURITY"];
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10), ReplyTimeout = TimeSpan.FromSeconds(15), Silence = TimeSpan.FromMinutes(1);
        private static readonly byte[] Image = ReadImage();

        private readonly object _gate = new();
        private readonly LinkedList<(ushort Cmd, TaskCompletionSource<JObject?> Reply)> _remote = new();
        private readonly LinkedList<SnmpWait> _snmp = new();
        private readonly List<Action<bool, JObject>> _syncs = new();
        private readonly SemaphoreSlim _polling = new(1, 1);
        private TaskCompletionSource<JObject?>? _byteOrder;
        private bool? _tls;
        private bool _little = true;
        private int _started;
        private long _lastHeard;

        public DemoPrinterModel(string machineid, Func<SocketCommand, bool> enqueue, ILocalResourceAccessor accessor,
            Func<JObject, Task<bool>> modelNotificationInvoker, Func<JObject, Task<JObject>> modelD2CInvoker,
            Func<JObject, Task<JObject>> subModuleInvoker)
            : base(machineid, enqueue, accessor, modelNotificationInvoker, modelD2CInvoker, subModuleInvoker)
        {
            ConnectionStatus = PrinterConnectStatusEnum.Connecting;
        }

        public override string PrinterType => MODEL;
        public override byte[] MachineImage => Image;
        public override IEnumerable<string> SubmoduleList => [];
        public override IEnumerable<string> DefaultModuleList => [MODULE];
        public override IEnumerable<string> DownloadDllList => [MODULE];

        public override bool IsValidModel(string modelName, string version) =>
            modelName == MODEL && Version.TryParse(version, out var parsed) && parsed.Major >= 1;

        public override bool IsCorrectMachineID() => Regex.IsMatch(MachineID, "^DEMO_[0-9A-Za-z]+$");

        public override void NotifySubscription(JObject plan) => SetParameter("SUBSCRIPTION", plan.DeepClone());

        /// <summary>
        /// Network printers only: anything but an IPAddress is refused. The first address starts the
        /// polling; a different one makes the next poll probe the link again.
        /// </summary>
        public override bool SetPort(object port)
        {
            bool moved = !Equals(GetPort(), port);
            if (port is not IPAddress || !base.SetPort(port)) return false;
            if (moved) _tls = null;
            StartPolling();
            return true;
        }

        public override bool Request(JObject request, Action<bool, JObject>? callback)
        {
            if (request["key"]?.ToString() != "COMMAND" || request["value"] is not JObject value) return false;
            var argument = value["argument"] as JObject ?? new JObject();
            var answer = callback ?? ((_, _) => { });
            switch (value["type"]?.ToString())
            {
                case "Initialize":
                    _ = Answer(ReadAllAsync(), answer);
                    return true;
                case "Sync":
                    return Sync(answer);
                case "PatchSettings" when argument["settings"] is JObject { HasValues: true } settings:
                    _ = Answer(WriteAsync(settings), answer);
                    return true;
                case "SVModeProtect" when argument["protect"]?.Type == JTokenType.Boolean:
                    _ = Answer(WriteAsync(new JObject { ["SVMODE_PROTECT"] = (bool)argument["protect"]! ? "1" : "0" }), answer);
                    return true;
                case "PostRemoteCommand" when argument["cmd"]?.Type == JTokenType.Integer && argument["type"]?.ToString() is "GET" or "SET" or "REQ":
                    _ = Answer(PassThroughAsync(argument), answer);
                    return true;
                case "PostOperation" when argument["operation"]?.ToString() == "Refresh":
                    _ = Answer(RefreshAsync(), answer);
                    return true;
                default:
                    return false;
            }
        }

        public override void ProcessSocketCommand(SocketCommand command)
        {
            _lastHeard = Environment.TickCount64;
            switch (command.protcol)
            {
                case "endiancheck":
                    _byteOrder?.TrySetResult(command.data as JObject);
                    break;
                case "remote":
                    var reply = command.data as JObject ?? new JObject();
                    ushort cmd = reply["cmd"]?.Value<ushort>() ?? 0;
                    lock (_gate)
                    {
                        // Replies come in the order the commands were queued; a waiting command
                        // that was skipped gets no reply.
                        while (_remote.First is { } first)
                        {
                            _remote.RemoveFirst();
                            bool match = cmd == 0 || first.Value.Cmd == cmd;
                            first.Value.Reply.TrySetResult(match ? reply : null);
                            if (match) break;
                        }
                    }
                    break;
                case "snmp":
                    lock (_gate)
                    {
                        // The sender asks twice (two communities) and answers both times; the
                        // value comes NUL-padded.
                        if (_snmp.First?.Value is SnmpWait wait)
                        {
                            if ((command.data as string)?.TrimEnd('\0') is { Length: > 0 } text) wait.Value ??= text;
                            if (--wait.Left == 0)
                            {
                                _snmp.RemoveFirst();
                                wait.Reply.TrySetResult(wait.Value);
                            }
                        }
                    }
                    break;
                case "uicommand" when command.data is byte[] { Length: > 0 } data:
                    OnUiCommand(data);
                    break;
            }
        }

        protected override void OnRestrictedChanged()
        {
            // The TLS senders drop a restricted printer's commands without an answer.
            lock (_gate)
            {
                foreach (var (_, reply) in _remote) reply.TrySetResult(null);
                _remote.Clear();
            }
            _byteOrder?.TrySetResult(null);
            DisplayStatus = BRestricted ? PrinterDisplayStatusEnum.Untrusted : PrinterDisplayStatusEnum.Unknown;
            if (BRestricted) return;
            StartPolling();
            _ = Task.Run(PollAsync);
        }

        private void StartPolling()
        {
            if (Interlocked.Exchange(ref _started, 1) == 0) _ = Task.Run(PollLoop);
        }

        private async Task PollLoop()
        {
            _lastHeard = Environment.TickCount64;
            // Lets the commander list the model before its first reply comes back.
            await Task.Delay(300);
            while (Environment.TickCount64 - _lastHeard < Silence.TotalMilliseconds)
            {
                await PollAsync();
                await Task.Delay(PollInterval);
            }
            Interlocked.Exchange(ref _started, 0);
        }

        private async Task PollAsync()
        {
            await _polling.WaitAsync();
            try
            {
                if (BRestricted || !await LinkAsync()) return;
                if (Argument(await RemoteAsync(CMD_STATUS, "GET", [])) is not { Length: 8 } status)
                {
                    // Lost the printer: probe the link again next time.
                    _tls = null;
                    return;
                }
                DisplayStatus = ToDisplayStatus(status[0]);
                foreach (var name in PolledValues)
                    Store(Text(await RemoteAsync(GET_VALUE, "GET", Encoding.UTF8.GetBytes(name))));
                if (await SnmpAsync(SYSNAME_OID) is string host) SetParameter("HOSTNAME", host);
            }
            finally
            {
                _polling.Release();
            }
        }

        /// <summary>True once TLS or plain is chosen, with the printer's byte order.</summary>
        private async Task<bool> LinkAsync()
        {
            if (_tls != null) return true;
            var wait = _byteOrder = new TaskCompletionSource<JObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var check = Enqueue(new SocketCommand { protcol = "endiancheck_tls", arrivalTime = DateTimeOffset.Now }) ? await Within(wait.Task) : null;
            if (check?["result"]?.Value<bool>() == true)
            {
                _little = check["isLittle"]?.Value<bool>() ?? true;
                _tls = true;
            }
            else if (Argument(await RemoteAsync(CMD_BYTE_ORDER, "GET", [], false)) is { Length: 4 } order && order[2] + order[3] == 0x12 + 0x34)
            {
                _little = order[2] == 0x34;
                _tls = false;
            }
            ConnectionStatus = _tls == null ? PrinterConnectStatusEnum.Offline : PrinterConnectStatusEnum.Connected;
            return _tls != null;
        }

        private async Task<(bool, JObject)> ReadAllAsync()
        {
            _tls = null;
            if (!await LinkAsync() || JsonParser.FromObject<JObject>(Text(await RemoteAsync(GET_ALL, "GET", []))) is not JObject state)
                return (false, new JObject());
            return (true, Apply(state));
        }

        private async Task<(bool, JObject)> WriteAsync(JObject settings)
        {
            bool linked = await LinkAsync(), ok = linked;
            var values = new JObject();
            foreach (var (name, value) in settings)
            {
                ok &= linked && Store(Text(await RemoteAsync(SET_VALUE, "SET", Encoding.UTF8.GetBytes($"{name}={value}"))));
                values[name] = Parameter.GetParameter(name)?.ToString();
            }
            return (ok, new JObject { ["values"] = values });
        }

        private async Task<(bool, JObject)> PassThroughAsync(JObject argument)
        {
            if (!await LinkAsync()) return (false, new JObject());
            var reply = await RemoteAsync((ushort)argument["cmd"]!, argument["type"]!.ToString(), argument["argument"]?.ToObject<byte[]>() ?? []);
            return (reply?["result"]?.Value<bool>() == true, reply ?? new JObject());
        }

        private async Task<(bool, JObject)> RefreshAsync()
        {
            await PollAsync();
            return (_tls != null, new JObject { ["displaystatus"] = DisplayStatus.ToString() });
        }

        private bool Sync(Action<bool, JObject> callback)
        {
            lock (_gate)
            {
                _syncs.Add(callback);
                if (Enqueue(new SocketCommand { protcol = _tls == true ? "uicommand_tls" : "uicommand", arrivalTime = DateTimeOffset.Now, data = new[] { UI_SYNC } }))
                    return true;
                _syncs.Remove(callback);
                return false;
            }
        }

        /// <summary>A state push [0x82][JSON] (after a sync or a change on the printer) or the printer's NACK of a sync.</summary>
        private void OnUiCommand(byte[] data)
        {
            JObject? values = null;
            if (data[0] == UI_STATE && JsonParser.FromObject<JObject>(Encoding.UTF8.GetString(data, 1, data.Length - 1)) is JObject state)
                values = Apply(state);
            else if (data[0] != (UI_SYNC | UI_NACK))
                return;
            Action<bool, JObject>[] syncs;
            lock (_gate)
            {
                syncs = [.. _syncs];
                _syncs.Clear();
            }
            foreach (var sync in syncs) sync(values != null, values ?? new JObject());
        }

        /// <summary>Takes a state {"status": code, "values": {name: value}} into the parameters.</summary>
        private JObject Apply(JObject state)
        {
            var values = state["values"] as JObject ?? new JObject();
            foreach (var (name, value) in values) SetParameter(name, value?.ToString());
            if (state["status"]?.Type == JTokenType.Integer && !BRestricted) DisplayStatus = ToDisplayStatus((int)state["status"]!);
            return values;
        }

        private Task<JObject?> RemoteAsync(ushort cmd, string type, byte[] argument, bool? tls = null)
        {
            var reply = new TaskCompletionSource<JObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                var node = _remote.AddLast((cmd, reply));
                if (!Enqueue(new SocketCommand
                {
                    protcol = (tls ?? _tls == true) ? "remote_tls" : "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject { ["cmd"] = cmd, ["isLittle"] = _little, ["type"] = type, ["argument"] = argument },
                }))
                {
                    _remote.Remove(node);
                    return Task.FromResult<JObject?>(null);
                }
            }
            return Within(reply.Task);
        }

        private Task<string?> SnmpAsync(string oid)
        {
            var wait = new SnmpWait();
            lock (_gate)
            {
                var node = _snmp.AddLast(wait);
                if (!Enqueue(new SocketCommand { protcol = "snmp", arrivalTime = DateTimeOffset.Now, data = new JObject { ["mib"] = oid } }))
                {
                    _snmp.Remove(node);
                    return Task.FromResult<string?>(null);
                }
            }
            return Within(wait.Reply.Task);
        }

        /// <summary>Keeps a "name=value" answer as parameter name; false for anything else.</summary>
        private bool Store(string? pair)
        {
            var parts = pair?.Split('=', 2);
            if (parts is not { Length: 2 }) return false;
            SetParameter(parts[0], parts[1]);
            return true;
        }

        /// <summary>The data of a successful remote reply; null for a failed or missing one.</summary>
        private static byte[]? Argument(JObject? reply) =>
            reply?["result"]?.Value<bool>() == true ? reply["argument"]?.ToObject<byte[]>() ?? [] : null;

        private static string? Text(JObject? reply) => Argument(reply) is byte[] data ? Encoding.UTF8.GetString(data) : null;

        private static PrinterDisplayStatusEnum ToDisplayStatus(int code) =>
            code is > 0 and < (int)PrinterDisplayStatusEnum.Untrusted ? (PrinterDisplayStatusEnum)code : PrinterDisplayStatusEnum.Unknown;

        private static async Task<T?> Within<T>(Task<T?> task) =>
            await Task.WhenAny(task, Task.Delay(ReplyTimeout)) == task ? await task : default;

        private static async Task Answer(Task<(bool, JObject)> work, Action<bool, JObject> callback)
        {
            (bool ok, JObject reply) result;
            try
            {
                result = await work;
            }
            catch (Exception)
            {
                result = (false, new JObject());
            }
            callback(result.ok, result.reply);
        }

        private static byte[] ReadImage()
        {
            using var stream = typeof(DemoPrinterModel).Assembly.GetManifestResourceStream("machine.png")!;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        private sealed class SnmpWait
        {
            public readonly TaskCompletionSource<string?> Reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public int Left = 2;
            public string? Value;
        }
    }
}
