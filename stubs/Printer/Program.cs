/*
 * Stands in for a printer on the local network: the device the hub's senders and the search
 * plug-in talk to. It listens on one address (default 127.0.0.1; several stand-ins can run side by
 * side on 127.0.0.x) at the code's fixed ports: TCP 9500 for the UI-command and remote-command
 * protocols, plain or TLS with a certificate self-signed at start (Tcp9500.cs), and UDP 161 for
 * SNMPv1 GET (Snmp.cs). It answers from a small state of its own, seeded from
 * Printer.seed.json (--seed another file; --address and --machineid override): named values
 * (machine id, model, firmware version "VER", settings), a display status code, the byte order of
 * its remote-command words and the SNMP OIDs that read values. A remote SET_VALUE changes what a
 * later GET returns. Hubs that asked for a sync get the whole state pushed as a UDP datagram to their port
 * 60501, and again after every change. A test starts it in-process with Create(args) and Start();
 * `dotnet run --project stubs/Printer -- [--address 127.0.0.2] [--machineid DEMO_0002]` runs it until
 * Ctrl+C (port 161 needs root).
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

await using var printer = BrivaVo.Stubs.Printer.Create(args);
printer.Start();
Console.WriteLine($"Printer {printer.Get("machineid")} at {printer.Address}: TCP {BrivaVo.Stubs.Printer.TcpPort} (plain and TLS), SNMP UDP {BrivaVo.Stubs.Printer.SnmpPort}, certificate {printer.Certificate.GetCertHashString()}. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;

namespace BrivaVo.Stubs
{
    public sealed partial class Printer : IAsyncDisposable
    {
        public const int TcpPort = 9500, SnmpPort = 161, HubUdpPort = 60501;

        private readonly object _gate = new();
        private readonly Dictionary<string, string> _values;
        private readonly Dictionary<string, string> _oids;
        private readonly HashSet<IPAddress> _hubs = new();
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Display status code: 1 standby, 2 printing, 3 cutting, 4 maintenance, 5 error, 6 sub power
        /// off, 7 main power off.
        /// </summary>
        private readonly int _status;
        private TcpListener? _tcp;
        private UdpClient? _snmp;

        public IPAddress Address { get; }
        /// <summary>Byte order of the printer's remote-command words (status word, byte-order check).</summary>
        public bool LittleEndian { get; }
        /// <summary>The TLS certificate, self-signed when the stand-in is created; a new stand-in has a new one.</summary>
        public X509Certificate2 Certificate { get; }

        private Printer(JsonObject seed, IPAddress address)
        {
            Address = address;
            LittleEndian = (bool?)seed["littleEndian"] ?? true;
            _status = (int?)seed["status"] ?? 1;
            _values = Strings(seed["values"]);
            _oids = Strings(seed["oids"]);
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest($"CN={Get("machineid")}, O=Example Devices Inc", key, HashAlgorithmName.SHA256);
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
            Certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        /// <summary>
        /// Reads --seed (default Printer.seed.json beside the program), --address and --machineid.
        /// </summary>
        public static Printer Create(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
            var seed = JsonNode.Parse(File.ReadAllText(options.GetValueOrDefault("seed") ?? Path.Combine(AppContext.BaseDirectory, "Printer.seed.json")))!.AsObject();
            if (options.TryGetValue("machineid", out var machineid)) seed["values"]!["machineid"] = machineid;
            return new Printer(seed, IPAddress.Parse(options.GetValueOrDefault("address") ?? (string?)seed["address"] ?? "127.0.0.1"));
        }

        public void Start()
        {
            _tcp = new TcpListener(Address, TcpPort);
            _tcp.Start();
            _snmp = new UdpClient(new IPEndPoint(Address, SnmpPort));
            _ = AcceptLoop();
            _ = SnmpLoop();
        }

        public ValueTask DisposeAsync()
        {
            _stop.Cancel();
            _tcp?.Stop();
            _snmp?.Dispose();
            return ValueTask.CompletedTask;
        }

        public string? Get(string name)
        {
            lock (_gate) return _values.GetValueOrDefault(name);
        }

        /// <summary>Changes a known value (an unknown name is refused) and pushes the state to the hubs.</summary>
        public bool Set(string name, string value)
        {
            lock (_gate)
            {
                if (!_values.ContainsKey(name)) return false;
                _values[name] = value;
            }
            PushToHubs();
            return true;
        }

        /// <summary>
        /// Sends the whole state as one datagram, [0x82] followed by the state JSON, from the printer's
        /// address to the hub's port 60501.
        /// </summary>
        public void Push(IPAddress hub)
        {
            using var udp = new UdpClient(new IPEndPoint(Address, 0));
            udp.Send([0x82, .. Encoding.UTF8.GetBytes(StateJson())], new IPEndPoint(hub, HubUdpPort));
        }

        /// <summary>{"status": code, "values": {name: value}}</summary>
        private string StateJson()
        {
            lock (_gate)
                return new JsonObject
                {
                    ["status"] = _status,
                    ["values"] = new JsonObject(_values.Select(v => KeyValuePair.Create(v.Key, (JsonNode?)v.Value))),
                }.ToJsonString();
        }

        private void PushToHubs()
        {
            IPAddress[] hubs;
            lock (_gate) hubs = [.. _hubs];
            foreach (var hub in hubs) Push(hub);
        }

        private static Dictionary<string, string> Strings(JsonNode? node) =>
            (node as JsonObject ?? []).ToDictionary(p => p.Key, p => p.Value?.ToString() ?? string.Empty);
    }
}
