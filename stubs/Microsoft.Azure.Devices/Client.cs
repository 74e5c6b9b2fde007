/*
 * Stand-in for the Azure IoT device SDK (Microsoft.Azure.Devices.Client), which is not served here.
 * The device client talks to the process-wide InMemoryHub instead of a hub over MQTT: it checks the
 * device key, stores reported properties and sets direct-method handlers the hub can invoke.
 */
using System.Text;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client
{
    public class MethodRequest
    {
        public MethodRequest(byte[] data) => Data = data;

        public byte[] Data { get; }
        /// <summary>The payload as UTF-8 text.</summary>
        public string DataAsJson => Encoding.UTF8.GetString(Data);
    }

    public class MethodResponse
    {
        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }

        public byte[] Result { get; }
        public int Status { get; }
        public string ResultAsJson => Encoding.UTF8.GetString(Result);
    }

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object userContext);

    public enum TransportType { Mqtt }

    public interface IAuthenticationMethod { }

    public class DeviceAuthenticationWithRegistrySymmetricKey : IAuthenticationMethod
    {
        public DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key)
        {
            DeviceId = deviceId;
            Key = key;
        }

        public string DeviceId { get; }
        public string Key { get; }
    }

    public class DeviceClient : IAsyncDisposable
    {
        private readonly DeviceAuthenticationWithRegistrySymmetricKey _auth;
        private bool _disposed;

        private DeviceClient(DeviceAuthenticationWithRegistrySymmetricKey auth) => _auth = auth;

        /// <summary>Like the SDK, creating does not connect; the key is checked on each call.</summary>
        public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod, TransportType transportType)
        {
            if (authenticationMethod is not DeviceAuthenticationWithRegistrySymmetricKey auth)
                throw new ArgumentException("Only registry symmetric-key authentication is supported.", nameof(authenticationMethod));
            return new DeviceClient(auth);
        }

        public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            Connect();
            InMemoryHub.MergeReported(_auth.DeviceId, reportedProperties.ToJObject());
            return Task.CompletedTask;
        }

        /// <summary>Setting a name again replaces its handler.</summary>
        public Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object? userContext)
        {
            Connect();
            InMemoryHub.SetMethod(_auth.DeviceId, methodName, methodHandler, userContext);
            return Task.CompletedTask;
        }

        private void Connect()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            InMemoryHub.Authenticate(_auth.DeviceId, _auth.Key);
        }

        /// <summary>Disconnecting drops the device's method handlers from the hub.</summary>
        public ValueTask DisposeAsync()
        {
            if (!_disposed)
            {
                _disposed = true;
                InMemoryHub.RemoveMethods(_auth.DeviceId);
            }
            return ValueTask.CompletedTask;
        }
    }
}
