/*
 * Registers this PC as a device in the IoT hub registry and then opens an MQTT device client that
 * reports the PC, the user, the company and the connected printers. The device ID is a MAC
 * address, read from or saved to a local settings table. InitializeIoTHub runs the steps in order
 * on a background task: resolve the ID, build the command handlers, register the device, subscribe
 * to sign-in and printer-list changes, send the first report, attach the direct methods, and start
 * the periodic loop. The change handlers only update Machines and raise IsNeedUpdateDeviceTwin,
 * which PeriodicUpdate checks every minute. FinalizeIoTHub deletes the device and resets the
 * shared state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Common.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub
{
    public class IoTHubDevices
    {
        /// <summary>
        /// Besides creating the RegistryManager, GetDeviceClient cuts the host name out of this
        /// string, so HostName must stay the first segment and be followed by a semicolon.
        /// </summary>
        private static readonly string _IoTHubRegistryConnString = "HostName=iot-devicehub.example;SharedAccessKeyName=registryReadWrite;SharedAccessKey=<registry-shared-access-key>";

        /// <summary>
        /// Sent as "version" in every full twin report and logged at construction.
        /// </summary>
        private const int IoTHubVersion = 3;

        private RegistryManager _registryManager;
        private IAccountManager _accountManager;
        private IIoTHubDevicesInitializer _initializer;
        private readonly IHttpClientFactory _httpClientFactory;
        private Task PeriodicUpdateTask;
        private readonly ILocalResourceAccessor _accessor;

        /// <summary>
        /// Raised by the sign-in and printer-list handlers and by the hourly check. It is cleared
        /// before each update in PeriodicUpdate and raised again if the update fails, so a failed
        /// update is retried on the next one-minute tick.
        /// </summary>
        private bool IsNeedUpdateDeviceTwin;
        private const string TABLE_NAME = "VWSettingTable";
        private const string COLUMN_MACADDRESS = "MacAddress";

        /// <summary>
        /// Created lazily by GetDeviceClient and shared by every caller. It is disposed and set to
        /// null in FinalizeIoTHub.
        /// </summary>
        private DeviceClient deviceClient;
        private List<IIoTHubDevicesFunction> _functions = new List<IIoTHubDevicesFunction>();
        /// <summary>
        /// The MAC address string from GetMACAddress. It serves as both the registry device ID and
        /// the device client identity, and it is empty until the background initialization resolves
        /// it.
        /// </summary>
        private string PCDeviceID = string.Empty;
        private string PCName = string.Empty;
        private string UserName = string.Empty;
        /// <summary>
        /// Kept in step with the initializer's printer collection. Only its keys are reported, as
        /// "machineid".
        /// </summary>
        private ConcurrentDictionary<string, PrinterModel> Machines = new ConcurrentDictionary<string, PrinterModel>();

        public IoTHubDevices(IAccountManager accountManager, IIoTHubDevicesInitializer initializer, IHttpClientFactory httpClientFactory, ILocalResourceAccessor accessor)
        {
            _accountManager = accountManager;
            _initializer = initializer;
            _httpClientFactory = httpClientFactory;

            // Created without being started, so that it can be started once, and only after
            // initialization has succeeded.
            PeriodicUpdateTask = new Task(async () => await PeriodicUpdate());

            _accessor = accessor;
            Utility.Log.logger.Info($"IoTHub Version : {IoTHubVersion}.");
        }

        /// <summary>
        /// Returns at once while the steps run on a thread-pool task. A failed step ends the
        /// sequence without a message: if registration fails, for example, no handlers are
        /// subscribed and no direct methods are attached.
        /// </summary>
        public void InitializeIoTHub()
        {
            _registryManager = RegistryManager.CreateFromConnectionString(_IoTHubRegistryConnString);
            PCName = System.Environment.MachineName;
            UserName = System.Environment.UserName;

            Task.Run(async () =>
            {
                try
                {
                    // Resolved before the function list is built, because UploadLocalData takes
                    // the ID when it is constructed.
                    PCDeviceID = await GetMACAddress();
                    _functions = new List<IIoTHubDevicesFunction>
                    {
                        new GetSettings(_initializer),
                        new GetStatuses(_initializer),
                        new PatchSettings(_initializer),
                        new PostOperation(_initializer),
                        new PostRemoteCommand(_initializer),
                        new PutNickname(_initializer),
                        new PutSubscription(_initializer),
                        new SVModeProtect(_initializer),
                        new UpdateConnectionSettings(_initializer),
                        new UploadLocalData(_initializer, PCDeviceID),
                        new UploadSpotParameter(_initializer)
                    };

                    // AlreadyExist is treated like success, so a device that is already in the
                    // registry is reused.
                    var ret = await RegisterDeviceAsync();
                    if (ret == RegisterDeviceResult.Failed)
                        return;

                    _accountManager.AddSignInChangedNotification(SignInChangedNotificationHandler);
                    _initializer.SetPrinterListChangedNotificationHandler(PrinterListChangedNotificationHandler);
                    bool ok = await UpdateDeviceTwinAsync();
                    if (false == ok)
                        return;

                    ok = await RegisterDirectMethod();
                    if (false == ok)
                        return;

                    // Task.Start throws on a task that has left the Created state, so this check
                    // keeps a repeated initialization from starting the loop twice.
                    if (PeriodicUpdateTask.Status == TaskStatus.Created)
                        PeriodicUpdateTask.Start();
                }
                catch (Exception ex)
                {

                }

            }).ConfigureAwait(false);            
        }

        /// <summary>
        /// Returns the stored address if the settings table has a row; otherwise it takes one from
        /// the network interfaces and stores it unless it is empty, so the ID stays the same across
        /// runs even if adapters change. Any exception falls back to the live interface value
        /// without storing it.
        /// </summary>
        private async Task<string> GetMACAddress()
        {
            string macaddress = string.Empty;
            try
            {
                ResourceList selector = new ResourceList();
                selector.Data.Add(new ResourceList.Resource { Title = COLUMN_MACADDRESS, DataType = "TEXT", Data=string.Empty });

                ResourceList conditions = new ResourceList();

                // Prepares the table with a single TEXT column for the address, using an empty
                // condition list.
                if (!await _accessor.Initialize(TABLE_NAME, selector, conditions))
                    throw new Exception("Initialize VWSettingTable failed");

                ResourceList vSettingConditions = new ResourceList();
                // Empty conditions read every row, and only the first row's address is used.
                var lstResource = await _accessor.ReadData(TABLE_NAME, vSettingConditions);
                if (lstResource.Count > 0)
                {
                    // First() throws if the row has no such column; the catch then falls back to
                    // the interface address.
                    var macAddressResource = lstResource.First().Data.Where(x => x.Title == COLUMN_MACADDRESS).First();
                    macaddress = (macAddressResource.Data)?.ToString() ?? string.Empty;
                    return macaddress;
                }

                macaddress = GetMacAddressFromNetworkInterface();
                // No adapter is up: nothing is stored, so a later run takes the address then.
                if (string.IsNullOrEmpty(macaddress))
                    return macaddress;

                ResourceList newVSettingData = new ResourceList();
                newVSettingData.Data.Add(new ResourceList.Resource { Title = COLUMN_MACADDRESS, DataType = "TEXT", Data=macaddress });
                await _accessor.CreateData(TABLE_NAME, newVSettingData);                
            }
            catch(Exception)
            {
                macaddress = GetMacAddressFromNetworkInterface();
            }

            return macaddress;
        }

        /// <summary>
        /// Returns the address of the first interface, in enumeration order, that is up, is not
        /// loopback or of unknown type, and has a non-empty address. PhysicalAddress.ToString
        /// formats it as hex digits without separators, for example "001122334455". Returns empty
        /// if no interface qualifies.
        /// </summary>
        private string GetMacAddressFromNetworkInterface()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Exclude non-physcal interfaces.
                if (ni.OperationalStatus != OperationalStatus.Up ||
                    ni.NetworkInterfaceType == NetworkInterfaceType.Unknown ||
                    ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                
                if (!string.IsNullOrEmpty(ni.GetPhysicalAddress().ToString()))
                    return ni.GetPhysicalAddress().ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Deletes the device from the registry before disposing the client, so that the next
        /// InitializeIoTHub registers it again from scratch.
        /// </summary>
        public async Task FinalizeIoTHub()
        {
            if (_registryManager != null && !string.IsNullOrEmpty(PCDeviceID))
            {
                try
                {
                    await _registryManager.RemoveDeviceAsync(PCDeviceID);
                }
                catch (Exception ex)
                {
                    Log.logger.Info($"RemoveDevice failed : {ex.Message}");
                }
            }

            if (deviceClient != null)
            {
                await deviceClient.DisposeAsync();
                deviceClient = null;
            }
 
            PCName = string.Empty;
            UserName = string.Empty;
            PCDeviceID = string.Empty;
            IsNeedUpdateDeviceTwin = false;
            Machines.Clear();
            _registryManager?.Dispose();
            _registryManager = null;

            _accountManager.RemoveSignInChangedNotification(SignInChangedNotificationHandler);
        }

        public enum RegisterDeviceResult
        {
            Failed,
            Succeeded,
            AlreadyExist,
        }

        /// <summary>
        /// DeviceAlreadyExistsException maps to AlreadyExist; any other exception, or a missing
        /// registry manager, maps to Failed.
        /// </summary>
        private async Task<RegisterDeviceResult> RegisterDeviceAsync()
        {
            try
            {
                if (_registryManager == null)
                    return RegisterDeviceResult.Failed;

                await _registryManager.AddDeviceAsync(new Device(PCDeviceID));
            }
            catch (DeviceAlreadyExistsException)
            {
                return RegisterDeviceResult.AlreadyExist;
            }
            catch (Exception ex)
            {
               return RegisterDeviceResult.Failed;
            }

            return RegisterDeviceResult.Succeeded;
        }

        /// <summary>
        /// Builds and sends the full set of reported properties. It returns false without sending
        /// when the network check fails, no client can be obtained, or any call throws, which
        /// leaves the retry to PeriodicUpdate.
        /// </summary>
        private async Task<bool> UpdateDeviceTwinAsync()
        {
            try
            {
                bool isConnectNetwork = await Network.IsConnectedNetwork(_httpClientFactory.CreateClient("CheckConnection"));
                if (!isConnectNetwork)
                    return false;

                CompanyContext info = await _accountManager.CompanyContext();
                var companyid = info.CompanyIdentifier;
                var deviceClient = await GetDeviceClient();
                if (deviceClient == null)
                    return false;

                // Serializes the printer IDs as a JSON array; no printers gives [].
                JArray jMachine = JsonParser.FromObject<JArray>(Machines.Keys) ?? new JArray();

                var twinCollection = new TwinCollection();
                twinCollection["machineid"] = jMachine;
                twinCollection["companyid"] = companyid;
                // The company identifier is reported under both "companyid" and "id".
                twinCollection["id"] = companyid;
                twinCollection["pcname"] = this.PCName;
                twinCollection["username"] = this.UserName;
                // The expiration is two hours from now. The hourly refresh in PeriodicUpdate
                // renews it before it runs out, as long as updates keep succeeding.
                twinCollection["expiration"] = BrivaVo.Common.Utility.DateTime.DatetimeStrFormat(System.DateTimeOffset.Now.AddHours(2));
                twinCollection["version"] = IoTHubVersion;
                await deviceClient.UpdateReportedPropertiesAsync(twinCollection);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached client if there is one. Otherwise it reads the device's primary
        /// symmetric key from the registry and creates an MQTT client for this device ID, so the
        /// device must already be registered. Returns null when the registry manager is missing or
        /// any step throws.
        /// </summary>
        private async Task<DeviceClient?> GetDeviceClient()
        {
            try
            {
                if (_registryManager == null)
                    return null;

                if (deviceClient != null)
                    return deviceClient;

                var device = await _registryManager.GetDeviceAsync(PCDeviceID);
                var key = device.Authentication.SymmetricKey.PrimaryKey;

                // For example, "HostName=h;SharedAccessKeyName=k" becomes
                // "h;SharedAccessKeyName=k", and the text before the first semicolon, "h", is used
                // as the host.
                var rest = _IoTHubRegistryConnString.Replace("HostName=", "");
                var pos = rest.IndexOf(';');
                var hostName = rest.Substring(0, pos);

                // for MQTT
                deviceClient = DeviceClient.Create(hostName, new DeviceAuthenticationWithRegistrySymmetricKey(PCDeviceID, key), Microsoft.Azure.Devices.Client.TransportType.Mqtt);
                return deviceClient;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs forever and checks once a minute, so flagged changes are reported within about a
        /// minute. lastUpdate holds the time of the last successful update, starting at loop start;
        /// after a success at 10:00, the first tick at or after 11:00 forces a refresh.
        /// </summary>
        private async Task PeriodicUpdate()
        {
            var lastUpdate = System.DateTimeOffset.Now;
            while (true)
            {
                const double DEVICETWIN_UPDATE_INTERVAL_HOURS = 1;
                var now = System.DateTimeOffset.Now;
                if (DEVICETWIN_UPDATE_INTERVAL_HOURS <= (now.Subtract(lastUpdate)).TotalHours)
                    IsNeedUpdateDeviceTwin = true;
                
                if (IsNeedUpdateDeviceTwin)
                {
                    IsNeedUpdateDeviceTwin = false;
                    var result = await UpdateDeviceTwinAsync();
                    if (result)
                    {
                        lastUpdate = DateTimeOffset.Now;
                    }
                    else
                    {
                        IsNeedUpdateDeviceTwin = true;
                    }
                }

                await Task.Delay(60000);
            }
        }

        /// <summary>
        /// Each function is registered under its class name, which is the command name the cloud
        /// calls. UploadSpotParameter's Run is also registered under "UploadSpotHistory" and then
        /// set again under its own name.
        /// </summary>
        private async Task<bool> RegisterDirectMethod()
        {
            var deviceClient = await GetDeviceClient();
            if (deviceClient == null)
                return false;
            
            foreach (var function in _functions)
                await deviceClient.SetMethodHandlerAsync(function.GetType().Name, function.Run, null);

            await deviceClient.SetMethodHandlerAsync("UploadSpotHistory", _functions.First(func => func.GetType().Name == nameof(UploadSpotParameter)).Run, null);
            await deviceClient.SetMethodHandlerAsync(nameof(UploadSpotParameter), _functions.First(func => func.GetType().Name == nameof(UploadSpotParameter)).Run, null);
            Log.logger.Info($"DirectMethod registration is completed.");
            return true;
        }

        /// <summary>
        /// Sign-in and sign-out both only mark the twin as stale; the company context is read again
        /// at the next update.
        /// </summary>
        private void SignInChangedNotificationHandler(bool isSignIn)
        {
            IsNeedUpdateDeviceTwin = true;
        }

        /// <summary>
        /// Mirrors the initializer's printer collection into Machines. Add inserts pairs (TryAdd
        /// keeps the existing entry for a duplicate key), Remove drops them, and Reset rebuilds
        /// everything from the sender. Replace and Move are ignored.
        /// </summary>
        private void PrinterListChangedNotificationHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        if (e.NewItems == null)
                            break;

                        foreach (var item in e.NewItems)
                        {
                            var kvp = item as ObservableKeyValuePair<string, PrinterModel>;
                            if (kvp != null)
                            {
                                Machines.TryAdd(kvp.Key, kvp.Value);
                                IsNeedUpdateDeviceTwin = true;
                            }
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (e.OldItems != null)
                        {
                            foreach (var item in e.OldItems)
                            {
                                var kvp = item as ObservableKeyValuePair<string, PrinterModel>;
                                if (kvp != null)
                                {
                                    PrinterModel? printer;
                                    Machines.TryRemove(kvp.Key, out printer);
                                    IsNeedUpdateDeviceTwin = true;
                                }
                            }
                        }

                        // A Remove raises the flag even when OldItems is null.
                        IsNeedUpdateDeviceTwin = true;
                    }
                    break;
                    // only before loaded.
                case NotifyCollectionChangedAction.Reset:
                    {
                        // If the sender is not a dictionary of printers, Machines stays as it was
                        // and no update is flagged.
                        var printers = sender as IDictionary<string, PrinterModel>;
                        if (printers != null)
                        {
                            Machines.Clear();
                            foreach (var id in printers.Keys)
                                Machines.TryAdd(id, printers[id]);

                            IsNeedUpdateDeviceTwin = true;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends caller-supplied keys as a separate partial report through the shared client. Keys
        /// that match those of the full report overwrite them until the next full update. Returns
        /// false when there is no client or any call throws.
        /// </summary>
        public async Task<bool> UpdateReportedPropertiesAsync(Dictionary<string, object> Properties)
        {
            try
            {
                var deviceClient = await GetDeviceClient();
                if (deviceClient == null)
                    return false;

                var reportedProperties = new TwinCollection();
                foreach (var item in Properties)
                    reportedProperties[item.Key] = item.Value;

                await deviceClient.UpdateReportedPropertiesAsync(reportedProperties);
                Log.logger.Info($"Update ReportedProperties {reportedProperties}.");
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Lets other code attach a handler to the shared client; registering a name again replaces
        /// its handler. Returns false if there is no client or the callback is null.
        /// </summary>
        public async Task<bool> RegisterDirectMethod(string dmName, MethodCallback dmCallback, Object inst)
        {
            var deviceClient = await GetDeviceClient();
            if (deviceClient == null || dmCallback == null)
                return false;
            
            await deviceClient.SetMethodHandlerAsync(dmName, dmCallback, inst);
            Log.logger.Info($"DirectMethod registration {dmName}.");
            return true;
        }
    }    
}
