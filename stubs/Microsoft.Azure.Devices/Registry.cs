/*
 * Stand-in for the Azure IoT service SDK's registry (Microsoft.Azure.Devices), its twin collection
 * (Microsoft.Azure.Devices.Shared) and its duplicate-device exception, none of which is served
 * here. The registry manager adds, reads and removes devices in the process-wide InMemoryHub; the
 * connection string is a placeholder and is not used.
 */
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices
{
    public class RegistryManager : IDisposable
    {
        public static RegistryManager CreateFromConnectionString(string connectionString) => new RegistryManager();

        /// <summary>Throws DeviceAlreadyExistsException when the id is taken; generates keys if none are given.</summary>
        public Task<Device> AddDeviceAsync(Device device) => Task.FromResult(InMemoryHub.AddDevice(device));

        /// <summary>Null when no device has this id.</summary>
        public Task<Device?> GetDeviceAsync(string deviceId) => Task.FromResult(InMemoryHub.GetDevice(deviceId));

        public Task RemoveDeviceAsync(string deviceId)
        {
            InMemoryHub.RemoveDevice(deviceId);
            return Task.CompletedTask;
        }

        /// <summary>Nothing to release: the devices live in the process-wide InMemoryHub.</summary>
        public void Dispose() { }
    }

    public class Device
    {
        public Device(string id) => Id = id;

        public string Id { get; }
        public AuthenticationMechanism? Authentication { get; set; }
    }

    public class AuthenticationMechanism
    {
        public SymmetricKey? SymmetricKey { get; set; }
    }

    public class SymmetricKey
    {
        public string? PrimaryKey { get; set; }
    }
}

namespace Microsoft.Azure.Devices.Common.Exceptions
{
    public class DeviceAlreadyExistsException : Exception
    {
        public DeviceAlreadyExistsException(string deviceId) : base($"Device '{deviceId}' already exists.") { }
    }
}

namespace Microsoft.Azure.Devices.Shared
{
    /// <summary>A set of twin properties kept as JSON; values are converted with JToken.FromObject.</summary>
    public class TwinCollection
    {
        private readonly JObject _json = new JObject();

        public dynamic this[string propertyName]
        {
            set => _json[propertyName] = value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);
        }

        /// <summary>The properties themselves; the hub copies what it keeps.</summary>
        internal JObject ToJObject() => _json;

        public override string ToString() => _json.ToString(Newtonsoft.Json.Formatting.None);
    }
}
