/*
 * Stand-in for the Azure IoT Hub service (the Azure IoT SDK is not served here). One process-wide
 * in-memory hub: it keeps the registered devices with their keys, the reported properties each
 * device client has sent (merged like a twin), and the direct-method handlers the device clients
 * have set. A test reads Devices and ReportedProperties and calls InvokeMethodAsync, as the cloud
 * would call a direct method.
 */
using System.Text;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices
{
    public static class InMemoryHub
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        private static readonly Dictionary<string, JObject> _reported = new Dictionary<string, JObject>();
        private static readonly Dictionary<string, Dictionary<string, (MethodCallback Handler, object? Context)>> _methods = new();

        /// <summary>A snapshot of the registered devices by device id.</summary>
        public static IReadOnlyDictionary<string, Device> Devices
        {
            get { lock (_lock) return new Dictionary<string, Device>(_devices); }
        }

        /// <summary>A copy of the device's reported properties; empty when nothing was reported.</summary>
        public static JObject ReportedProperties(string deviceId)
        {
            lock (_lock) return _reported.TryGetValue(deviceId, out var twin) ? (JObject)twin.DeepClone() : new JObject();
        }

        /// <summary>
        /// Calls the handler the device set for this method name with the JSON as payload. An
        /// unknown device or method gives status 404 with an empty body, as the hub answers.
        /// </summary>
        public static async Task<MethodResponse> InvokeMethodAsync(string deviceId, string methodName, string json)
        {
            (MethodCallback Handler, object? Context) entry;
            lock (_lock)
            {
                if (!_methods.TryGetValue(deviceId, out var m) || !m.TryGetValue(methodName, out entry))
                    return new MethodResponse(Array.Empty<byte>(), 404);
            }
            return await entry.Handler(new MethodRequest(Encoding.UTF8.GetBytes(json)), entry.Context!);
        }

        internal static Device AddDevice(Device device)
        {
            lock (_lock)
            {
                if (_devices.ContainsKey(device.Id))
                    throw new Common.Exceptions.DeviceAlreadyExistsException(device.Id);
                // The hub generates the keys when the caller gives none.
                device.Authentication ??= new AuthenticationMechanism();
                device.Authentication.SymmetricKey ??= new SymmetricKey();
                device.Authentication.SymmetricKey.PrimaryKey ??= Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                _devices.Add(device.Id, device);
                return device;
            }
        }

        internal static Device? GetDevice(string deviceId)
        {
            lock (_lock) return _devices.GetValueOrDefault(deviceId);
        }

        /// <summary>Removing a device also drops its twin and its method handlers.</summary>
        internal static void RemoveDevice(string deviceId)
        {
            lock (_lock) { _devices.Remove(deviceId); _reported.Remove(deviceId); _methods.Remove(deviceId); }
        }

        /// <summary>Throws unless the device is registered with this key (the hub's sign-in check).</summary>
        internal static void Authenticate(string deviceId, string key)
        {
            lock (_lock)
                if (!_devices.TryGetValue(deviceId, out var d) || d.Authentication?.SymmetricKey?.PrimaryKey != key)
                    throw new UnauthorizedAccessException($"Device '{deviceId}' is not registered with this key.");
        }

        internal static void MergeReported(string deviceId, JObject patch)
        {
            lock (_lock)
            {
                if (!_reported.TryGetValue(deviceId, out var twin))
                    _reported[deviceId] = twin = new JObject();
                // A top-level patch: a null value deletes the property, any other value replaces it.
                foreach (var p in patch.Properties())
                    if (p.Value.Type == JTokenType.Null) twin.Remove(p.Name); else twin[p.Name] = p.Value.DeepClone();
            }
        }

        internal static void SetMethod(string deviceId, string name, MethodCallback handler, object? context)
        {
            lock (_lock)
            {
                if (!_methods.TryGetValue(deviceId, out var m))
                    _methods[deviceId] = m = new();
                m[name] = (handler, context);
            }
        }

        internal static void RemoveMethods(string deviceId)
        {
            lock (_lock) _methods.Remove(deviceId);
        }
    }
}
