/*
 * Base of the printer models that plug-in DLLs supply (one sealed subclass per printer family,
 * built by PrinterCommander through the protected six-argument constructor). The base keeps the
 * state the hub and the apps share - machine id, nickname, address, connection setting, live
 * status, display status and parameters - and raises PropertyChanged under the property's name
 * when one changes (PrinterCommander persists ConnectionSettings, Port and Nickname). Of the
 * tools the model is built with it keeps the send queue; the subclass's own constructor gets the
 * others. What depends on the printer family - its type, image, modules, DLLs, how it checks a
 * model/id, answers requests and reads replies - is abstract.
 */
using System.Net;
using System.Runtime.CompilerServices;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common
{
    public abstract class PrinterModel : NotificationObject
    {
        private string? _nickname;
        private PrinterConnectSettingsEnum _connectionSettings;
        private PrinterConnectStatusEnum _connectionStatus;
        private PrinterDisplayStatusEnum _displayStatus;
        private object? _port;

        protected PrinterModel(string machineid, Func<SocketCommand, bool> enqueue, ILocalResourceAccessor accessor,
            Func<JObject, Task<bool>> modelNotificationInvoker, Func<JObject, Task<JObject>> modelD2CInvoker,
            Func<JObject, Task<JObject>> subModuleInvoker)
        {
            MachineID = machineid;
            Enqueue = enqueue;
        }

        #region Tools for the subclass
        /// <summary>Queues a command to this printer; false when it was not accepted.</summary>
        protected Func<SocketCommand, bool> Enqueue { get; }

        /// <summary>Stores a parameter value; raises Parameter.PropertyChanged(name) when it changed.</summary>
        protected void SetParameter(string name, object? value) => Parameter.SetParameter(name, value);
        #endregion

        #region Shared state
        public string MachineID { get; }

        public PrinterParameter Parameter { get; } = new PrinterParameter();

        public string? Nickname
        {
            get => _nickname;
            set => Set(ref _nickname, value);
        }

        public PrinterConnectSettingsEnum ConnectionSettings
        {
            get => _connectionSettings;
            set => Set(ref _connectionSettings, value);
        }

        public PrinterConnectStatusEnum ConnectionStatus
        {
            get => _connectionStatus;
            set => Set(ref _connectionStatus, value);
        }

        public PrinterDisplayStatusEnum DisplayStatus
        {
            get => _displayStatus;
            protected set => Set(ref _displayStatus, value);
        }

        /// <summary>
        /// Where the printer is reached: an IPAddress (network) or a USB symbolic name (string).
        /// </summary>
        public object? Port => _port;

        public object? GetPort() => _port;

        /// <summary>
        /// Takes an IPAddress or a string; anything else is rejected. Subclasses override to
        /// reject the kind they cannot use (calling the base to store it).
        /// </summary>
        public virtual bool SetPort(object port)
        {
            if (port is not (IPAddress or string)) return false;
            Set(ref _port, port, nameof(Port));
            return true;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            RaisePropertyChanged(propertyName);
        }
        #endregion

        #region Printer family specifics
        /// <summary>Printer family name, e.g. "RDGPRINT".</summary>
        public abstract string PrinterType { get; }
        /// <summary>Encoded picture of the printer (PNG or similar).</summary>
        public abstract byte[] MachineImage { get; }
        /// <summary>Module DLL names shown for this printer.</summary>
        public abstract IEnumerable<string> SubmoduleList { get; }
        /// <summary>Module DLL names every printer of this family gets.</summary>
        public abstract IEnumerable<string> DefaultModuleList { get; }
        /// <summary>Extra DLLs the model needs downloaded.</summary>
        public abstract IEnumerable<string> DownloadDllList { get; }

        /// <summary>True when this model serves the model name (machine id up to '_') and version.</summary>
        public abstract bool IsValidModel(string modelName, string version);
        /// <summary>True when MachineID has the form this model expects.</summary>
        public abstract bool IsCorrectMachineID();
        /// <summary>Receives the company's subscription plan.</summary>
        public abstract void NotifySubscription(JObject plan);
        /// <summary>
        /// Handles a request ({"key":"COMMAND","value":{"type":...}} or a cloud request); the
        /// callback, if any, gets the outcome later. False when the request is not accepted.
        /// </summary>
        public abstract bool Request(JObject request, Action<bool, JObject>? callback);
        /// <summary>Takes a command received from the printer (or a sender's reply).</summary>
        public abstract void ProcessSocketCommand(SocketCommand command);
        #endregion
    }
}
