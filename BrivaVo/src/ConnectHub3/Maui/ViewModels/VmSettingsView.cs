/*
 * Backs the settings dialog for one printer. Construction parses model and serial from the machine
 * id, picks USB or network handling by the model's base type, and silently probes the printer.
 * Checks enable the OK and register buttons only when the printer found reports this model's
 * machine id. Changing the IP address or the driver selection disables them again until another
 * check passes. Handlers on the printer model, its parameters and the shared printer commander
 * keep the status text, icon, firmware version and certificate fields current. The view model
 * reaches the UI only through the close, alert and confirm callbacks it is given.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using static BrivaVo.ConnectHub3.Maui.Utility.Styles;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{

    public partial class VmSettingsView : ViewModel
    {
        #region Properties
        /// <summary>
        /// The printer this dialog edits. Handlers are attached to it and to its Parameter object
        /// in Initialize, so it must stay the same instance for the dialog's lifetime.
        /// </summary>
        private PrinterModel _printerModel;
        private PrinterConnectSettingsEnum _setting;
        /// <summary>
        /// Callbacks supplied by the caller: _close dismisses the dialog, _displayAlert shows a
        /// message with title, text and button, and _displayAlertFunc shows a two-button prompt
        /// whose result is true when the first button is chosen.
        /// </summary>
        private readonly System.Action _close;
        private readonly System.Action<string, string, string> _displayAlert;
        private readonly System.Func<string, string, string, string, Task<bool>> _displayAlertFunc;
        /// <summary>
        /// Set only in the USB branch of Initialize to the searcher type loaded from
        /// USBPrinterSearch.dll; static members are invoked on it by reflection.
        /// </summary>
        private Type searcherType;

        /// <summary>
        /// Resolves status message keys by name at runtime for GetLocalizedString, unlike the
        /// labels that read the generated Resources properties directly.
        /// </summary>
        private readonly global::System.Resources.ResourceManager _resourceManager;

        [ObservableProperty]
        private string _selectedStatus = string.Empty;

        [ObservableProperty]
        private string _modelName = string.Empty;

        [ObservableProperty]
        private string _serialNumber = string.Empty;

        [ObservableProperty]
        private string _firmwareVersion = string.Empty;

        [ObservableProperty]
        private bool _isShowIpAddress = true;

        [ObservableProperty]
        private string _printerStatus = string.Empty;

        [ObservableProperty]
        private object _checkPrinterButtonColor = Colors.Transparent;

        [ObservableProperty]
        private string _connectionSettingsLabel = string.Empty;

        [ObservableProperty]
        private bool _isShowUSBDirver;

        [ObservableProperty]
        private bool _isEnableOKButton;

        [ObservableProperty]
        private bool _isShowRegisterPrinter;

        [ObservableProperty]
        private bool _isEnableRegisterPrinter;

        [ObservableProperty]
        private object _registerPrinterButtonColor = Colors.Transparent;

        [ObservableProperty]
        private object _deletePrinterButtonColor = Colors.Transparent;

        [ObservableProperty]
        private bool _isShowCertConnect;

        [ObservableProperty]
        private string _issuer = string.Empty;

        [ObservableProperty]
        private string _subject = string.Empty;

        [ObservableProperty]
        private object _certConnectButtonColor = Colors.Transparent;

        [ObservableProperty]
        private object _okButtonColor = Colors.Transparent;

        [ObservableProperty]
        private object _cancelButtonColor = Colors.Transparent;

        [ObservableProperty]
        private double _textSizeLL = 30;

        [ObservableProperty]
        private double _textSizeL = 25;

        [ObservableProperty]
        private double _textSizeM = 20;

        [ObservableProperty]
        private double _textSizeS = 15;

        [ObservableProperty]
        private double _textSizeSS = 10;

        [ObservableProperty]
        private double _spaceLLL = 70;

        [ObservableProperty]
        private double _spaceLL = 50;

        [ObservableProperty]
        private double _spaceL = 40;

        [ObservableProperty]
        private double _spaceM = 30;

        [ObservableProperty]
        private double _spaceS = 20;

        [ObservableProperty]
        private double _spaceSS = 10;

        [ObservableProperty]
        private double _spaceSSS = 5;

        [ObservableProperty]
        private double _viewArea = 400;

        [ObservableProperty]
        private double _buttonConnectionWidth = 140;

        [ObservableProperty]
        private double _buttonDisconnectWidth = 120;

        [ObservableProperty]
        private double _buttonWidth = 100;

        [ObservableProperty]
        private double _buttonHeight = 30;

        [ObservableProperty]
        private double _descriptionArea = 300;

        [ObservableProperty]
        private double _pickerScale = 1;

        [ObservableProperty]
        private double _searchButtonScale = 1;

        [ObservableProperty]
        private Thickness _margin1 = new Thickness(20, 0, 0, 0);

        [ObservableProperty]
        private Thickness _margin2 = new Thickness(0, 0, 0, 0);

        [ObservableProperty]
        private Thickness _margin3 = new Thickness(10, 0, 0, 0);

        /// <summary>
        /// Setting a different address disables OK and registration and sets OkButtonColor back to
        /// the value Initialize starts with, so an address the user edits must pass
        /// CheckConnectionAsync again before it can be confirmed.
        /// </summary>
        public IPAddress IPAddress
        {
            get => _iPAddress;
            set
            {
                if (_iPAddress != value)
                {
                    _iPAddress = value;
                    this.IsEnableOKButton = false;
                    OkButtonColor = "#D3DEF1";
                    this.IsEnableRegisterPrinter = false;
                    OnPropertyChanged();
                }
            }
        }
        private IPAddress _iPAddress = new IPAddress([0, 0, 0, 0]);

        [ObservableProperty]
        private string _printerDriverName = string.Empty;

        /// <summary>
        /// Index into USBDriverList; it behaves like IPAddress, so picking another driver disables
        /// OK and registration until CheckPrinterConnectionByUSBAsync succeeds again.
        /// </summary>
        public int SelectedDirverIndex
        {
            get => _selectedDirverIndex;
            set
            {
                if (_selectedDirverIndex != value)
                {
                    _selectedDirverIndex = value;
                    this.IsEnableOKButton = false;
                    OkButtonColor = "#D3DEF1";
                    this.IsEnableRegisterPrinter = false;
                    OnPropertyChanged();
                }
            }
        }
        private int _selectedDirverIndex = 0;

        /// <summary>
        /// Filled once in Initialize from the searcher's driver list;
        /// CheckPrinterConnectionByUSBAsync indexes it with SelectedDirverIndex.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<VmRegisterPrinterView.DriverName> _uSBDriverList = [];

        /// <summary>
        /// Hash of the restricted certificate recorded for this machine id, taken from the
        /// commander's MyRestrictedCerts when the view opens and when that collection changes;
        /// ConfirmCertificate does nothing while it is null.
        /// </summary>
        private string certHash = string.Empty;

        [ObservableProperty]
        public IconData _connectStatusIcon;

        /// <summary>
        /// Dictionary of icon data for the printer's connection status.
        /// </summary>
        private Dictionary<PrinterConnectStatusEnum, IconData> IconDatas = new()
        {
            {PrinterConnectStatusEnum.WillDetected, new IconData("\xE7BA", Colors.Orange)},
            {PrinterConnectStatusEnum.Detected, new IconData("\xE930", Colors.LimeGreen)},
            {PrinterConnectStatusEnum.Undetected, new IconData("\xE783",Colors.LightGray)},
            {PrinterConnectStatusEnum.None, new IconData("",Colors.Transparent)},
            { PrinterConnectStatusEnum.Blocked, new IconData("\xF16A", Colors.LimeGreen) },
            { PrinterConnectStatusEnum.Blocked_View, new IconData("\xE753", Colors.Red) },
        };
        #endregion
        #region Constructor

        /// <summary>
        /// Initialize runs inside the constructor, so the model and callbacks it uses must already
        /// be assigned; the density scaling runs last and overrides the default sizes declared
        /// above.
        /// </summary>
        public VmSettingsView(PrinterModel printerModel, System.Action close, System.Action<string, string, string> displayAlert, Func<string, string, string, string, Task<bool>> displayAlertFunc)
        {
            _printerModel = printerModel;
            _close = close;
            _displayAlert = displayAlert;
            _resourceManager = new System.Resources.ResourceManager(typeof(BrivaVo.ConnectHub3.Maui.Properties.Resources));
            Initialize();
            _displayAlertFunc = displayAlertFunc;

            UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Fills every displayed field from the model, takes the USB branch when the model's base
        /// type is named USBModel and the network branch otherwise, and then subscribes to change
        /// events. Both initial checks pass isInit true, so opening the dialog never shows an
        /// alert.
        /// </summary>
        public void Initialize()
        {
            OkButtonColor = "#D3DEF1";
            CancelButtonColor = "#4472C4";

            // Model is an alphanumeric run, a dash or underscore, and another run; serial is three
            // alphanumerics followed by four digits. For example "XY1-200_AB31234" gives model
            // "XY1-200" and serial "AB31234". Text after the serial is ignored, and with no match
            // both stay empty.
            var match = Regex.Match(_printerModel.MachineID, @"(?<model>^[a-zA-Z0-9]+[-_]{1}[a-zA-Z0-9]+)[-_]{1}(?<serial>[a-zA-Z0-9]{3}[0-9]{4})");
            var modelName = string.Empty;
            var serialNumber = string.Empty;
            if (match.Success)
            {
                modelName = match.Groups["model"].Value;
                serialNumber = match.Groups["serial"].Value;
            }
            if(_printerModel.GetType().BaseType?.Name == "USBModel")
            {
                var asm = DIContainer.DLLManagerInstance().GetDllAssembly("USBPrinterSearch.dll");
                searcherType = asm?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher");
                // Calls the static GetDriverList on the searcher with no arguments; a null result,
                // including a missing assembly or type, ends construction with
                // InvalidOperationException.
                var driverListResult = searcherType?.InvokeMember("GetDriverList", global::System.Reflection.BindingFlags.InvokeMethod, null, default, []);
                if (driverListResult == null)
                {
                    throw new InvalidOperationException();
                }
                var drivers = driverListResult as List<string>;
                if(drivers != null)
                {
                    foreach (var driver in drivers)
                    {
                        USBDriverList.Add(new VmRegisterPrinterView.DriverName(driver));
                    }
                }

                // With a non-empty port, the port string is passed to the searcher's
                // SymbolicName2PrinterName, and the returned name becomes PrinterDriverName so the
                // current driver can be preselected.
                if (!string.IsNullOrEmpty(_printerModel.GetPort()!.ToString()))
                {
                    searcherType = asm?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher");
                    object?[] parameters = [(_printerModel.GetPort()!).ToString()!];
                    var printerNameResult = searcherType?.InvokeMember("SymbolicName2PrinterName", global::System.Reflection.BindingFlags.InvokeMethod, null, default, parameters);
                    if (printerNameResult == null)
                    {
                        throw new InvalidOperationException();
                    }
                    var driverName = printerNameResult as string;
                    if (driverName != null)
                    {
                        PrinterDriverName = driverName;
                    }
                }
                // Preselects the list entry whose name equals the resolved driver name; when none
                // matches, index 0 is kept.
                var currentDriver = USBDriverList.FirstOrDefault(d => d.Name == PrinterDriverName);
                if(currentDriver != null)
                {
                    // Writes the field directly rather than the property, so the OK and register
                    // state is not reset and no change notification is raised during setup.
                    _selectedDirverIndex = USBDriverList.IndexOf(currentDriver);
                }

                IsShowUSBDirver = true;
                // The USB probe uses the preselected driver, and it is not awaited, so Initialize
                // continues while it runs.
                CheckPrinterConnectionByUSBAsync(true);
                IsShowIpAddress = false;
            }
            else
            {
                string[] arrIPAddress = (_printerModel.GetPort()?.ToString() ?? string.Empty).Split('.');
                if (byte.TryParse(arrIPAddress[0], out byte byte1) && byte.TryParse(arrIPAddress[1], out byte byte2) && byte.TryParse(arrIPAddress[2], out byte byte3) && byte.TryParse(arrIPAddress[3], out byte byte4))
                {
                    byte[] addressBytes = { byte1, byte2, byte3, byte4 };
                    IPAddress = new IPAddress(addressBytes);
                }
                CheckConnectionAsync(true);
            }

            this.ModelName = modelName;
            this.SerialNumber = serialNumber;
            this.FirmwareVersion = GetVersionForDisplay();
            // The certificate fields and whether confirmation is offered (see isRestrictedModel)
            // start from the commander's current list, which they follow from then on.
            PrinterCommander_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("MyRestrictedCerts"));
            UpdateStatusIcon(_printerModel);
            ConnectSettings();
            PrinterStatus = GetDisplayStatusMessages(_printerModel.DisplayStatus);
            // The model and its parameters get plain subscriptions. The shared commander handler
            // is removed before it is added, so calling Initialize again on the same instance
            // leaves a single commander handler.
            _printerModel.PropertyChanged += PrinterModel_PropertyChanged;
            _printerModel.Parameter.PropertyChanged += Parameter_PropertyChanged;
            DIContainer.PrinterCommanderInstance().PropertyChanged -= PrinterCommander_PropertyChanged;
            DIContainer.PrinterCommanderInstance().PropertyChanged += PrinterCommander_PropertyChanged;
        }

        /// <summary>
        /// When the commander's restricted certificate list changes, takes the issuer, subject and
        /// hash of the entry for this machine id. When no entry exists the fields become empty and
        /// certHash becomes null.
        /// </summary>
        private void PrinterCommander_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MyRestrictedCerts")
            {
                var restrictedCert = DIContainer.PrinterCommanderInstance().MyRestrictedCerts.FirstOrDefault((cert) =>
                {
                    return cert.Machineid == _printerModel.MachineID;
                });
                Issuer = restrictedCert?.Issuer ?? string.Empty;
                Subject = restrictedCert?.Subject ?? string.Empty;
                certHash = restrictedCert?.CertHash;
                IsShowCertConnect = isRestrictedModel();
            }
        }
        //0以上確定で、0.00が明示的に指定されている場合は、secが0扱いになる。
        private bool isRestrictedModel()
        {
            // The SECURITY parameter defaults to "0.00" when absent. "1.00" parses as a Version
            // with Major 1, so it counts as restricted. "0.50" has Major 0, so it does not. A bare
            // "2" fails Version.TryParse, is parsed as an integer and becomes Version(2, 0), which
            // counts as restricted.
            var securityStr = _printerModel.Parameter.GetParameter("SECURITY")?.ToString() ?? "0.00";
            var secVersion = new Version(0, 0);
            if (securityStr is not null && Version.TryParse(securityStr, out var version))
            {
                secVersion = version;
            }
            else
            {
                if (int.TryParse(securityStr, out var major))
                {
                    secVersion = new Version(major, 0);
                }
            }

            // Both conditions must hold: a security major version above zero and an entry for this
            // machine id in MyRestrictedCerts.
            var isRestricted = secVersion.Major > 0;
            var hasCert = DIContainer.PrinterCommanderInstance().MyRestrictedCerts.Any((cert) =>
            {
                return cert.Machineid == _printerModel.MachineID;
            });
            return isRestricted && hasCert;
        }

        /// <summary>
        /// Status, settings and display changes refresh the status text or the connection label,
        /// and every branch also refreshes the icon. A Port change re-parses the IP address, and
        /// the setter disables OK until the next check.
        /// </summary>
        private void PrinterModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConnectionStatus")
            {
                PrinterStatus = GetDisplayStatusMessages(_printerModel.DisplayStatus);
                UpdateStatusIcon(_printerModel);
            }

            if (e.PropertyName == "ConnectionSettings")
            {
                ConnectSettings();
                UpdateStatusIcon(_printerModel);
            }

            if (e.PropertyName == "DisplayStatus")
            {
                PrinterStatus = GetDisplayStatusMessages(_printerModel.DisplayStatus);
                UpdateStatusIcon(_printerModel);
            }

            if (e.PropertyName == "Port")
            {
                string[] arrIPAddress = (_printerModel.GetPort()?.ToString() ?? string.Empty).Split('.');
                if (byte.TryParse(arrIPAddress[0], out byte byte1) && byte.TryParse(arrIPAddress[1], out byte byte2) && byte.TryParse(arrIPAddress[2], out byte byte3) && byte.TryParse(arrIPAddress[3], out byte byte4))
                {
                    byte[] addressBytes = { byte1, byte2, byte3, byte4 };
                    IPAddress = new IPAddress(addressBytes);
                }

                UpdateStatusIcon(_printerModel);
            }
        }

        /// <summary>
        /// Caches the model's connection setting in _setting. The register option is shown only for
        /// ViewOnly; any other value besides Registered shows the Loading label.
        /// </summary>
        private void ConnectSettings()
        {
            _setting = _printerModel.ConnectionSettings;
            switch (_setting)
            {
                case PrinterConnectSettingsEnum.Connect:
                    ConnectionSettingsLabel = BrivaVo.ConnectHub3.Maui.Properties.Resources.Registered;
                    IsShowRegisterPrinter = false;
                    break;
                case PrinterConnectSettingsEnum.ViewOnly:
                    ConnectionSettingsLabel = BrivaVo.ConnectHub3.Maui.Properties.Resources.ViewOnly;
                    IsShowRegisterPrinter = true;
                    break;
                default:
                    ConnectionSettingsLabel = BrivaVo.ConnectHub3.Maui.Properties.Resources.Loading;
                    IsShowRegisterPrinter = false;
                    break;
            }
        }
        /// <summary>
        /// Uses the default UI culture for new threads when one is set; if a key has no resource,
        /// the result is an empty string rather than null.
        /// </summary>
        private string GetLocalizedString(string key) => _resourceManager.GetString(key, System.Globalization.CultureInfo.DefaultThreadCurrentUICulture) ?? string.Empty;

        /// <summary>
        /// Maps each known display state to a localized message. Anything else, including null,
        /// shows the untrusted-connection message when a restricted certificate exists for this
        /// machine id, and the unknown message otherwise.
        /// </summary>
        private string GetDisplayStatusMessages(PrinterDisplayStatusEnum? displayStatus)
        {
            string statusMessages;
            switch (displayStatus)
            {
                case PrinterDisplayStatusEnum.Printing:
                    statusMessages = GetLocalizedString("StatusMessagePrinting");
                    break;
                case PrinterDisplayStatusEnum.Cutting:
                    statusMessages = GetLocalizedString("StatusMessageCutting");
                    break;
                case PrinterDisplayStatusEnum.Maintenance:
                    statusMessages = GetLocalizedString("StatusMessageMaintenance");
                    break;
                case PrinterDisplayStatusEnum.Error:
                    statusMessages = GetLocalizedString("StatusMessageError");
                    break;
                case PrinterDisplayStatusEnum.Standby:
                    statusMessages = GetLocalizedString("StatusMessageStandby");
                    break;
                case PrinterDisplayStatusEnum.MainpowerOff:
                    statusMessages = GetLocalizedString("StatusMessageSubpowerOff");
                    break;
                default:
                    statusMessages = DIContainer.PrinterCommanderInstance().MyRestrictedCerts.Any((item) =>
                    {
                        return item.Machineid == _printerModel.MachineID;
                    }) ? GetLocalizedString("StatusMessageUntrustedConnection") : GetLocalizedString("StatusMessageUnknown");
                    break;
            }
            return statusMessages;
        }
        #endregion

        [RelayCommand]
        public async Task CheckConnectionClicked()
        {
            await CheckConnectionAsync();
        }
        /// <summary>
        /// Probes the current IP address and enables OK and registration only when the reply has a
        /// "result" that parses as true and a "machineid" equal to this model's. With isInit true,
        /// a failure returns silently instead of alerting.
        /// </summary>
        private async Task CheckConnectionAsync(bool isInit = false)
        {
            var searchResult = false;
            var retJobj = await DIContainer.DLLManagerInstance().EVLEBEXSearch(_iPAddress);
            // A missing key, a value that is not a boolean, and false are all treated the same as
            // printer not found.
            if (!retJobj.TryGetValue("result", out var result) || !bool.TryParse(result.ToString(), out searchResult) || !searchResult)
            {
                if (!isInit)
                {
                    _displayAlert(BrivaVo.ConnectHub3.Maui.Properties.Resources.Settings, BrivaVo.ConnectHub3.Maui.Properties.Resources.PrinterNotFoundCheckConnection, "OK");
                }
                return;
            }
            // A printer answering at this address with a different machine id is rejected, so a
            // reassigned address cannot confirm another device.
            if (!retJobj.TryGetValue("machineid", out var id) || id.ToString() != _printerModel.MachineID)
            {
                if (!isInit)
                {
                    _displayAlert(BrivaVo.ConnectHub3.Maui.Properties.Resources.Settings, BrivaVo.ConnectHub3.Maui.Properties.Resources.WrongMachine, "OK");
                }
                return;
            }
            // The firmware version is re-read here because the parameters may have been refreshed
            // by the probe.
            this.IsEnableOKButton = true;
            OkButtonColor = "#4472C4";
            this.IsEnableRegisterPrinter = true;
            this.FirmwareVersion = GetVersionForDisplay();
        }

        [RelayCommand]
        public async Task CheckPrinterConnectionByUSB()
        {
            await CheckPrinterConnectionByUSBAsync();
        }
        /// <summary>
        /// Searches by the selected driver name and records that name as the current driver even
        /// when the search fails. It then requires every returned field to be present and the
        /// machine id to match before enabling OK.
        /// </summary>
        private async Task CheckPrinterConnectionByUSBAsync(bool isInit = false)
        {
            var retVal = await DIContainer.DLLManagerInstance().USBSearchPrinterByDriverName(USBDriverList[SelectedDirverIndex].Name);
            PrinterDriverName = USBDriverList[SelectedDirverIndex].Name;
            if (!retVal.result)
            {
                if (!isInit)
                {
                    _displayAlert(BrivaVo.ConnectHub3.Maui.Properties.Resources.Settings, BrivaVo.ConnectHub3.Maui.Properties.Resources.PrinterNotFoundCheckConnection, "OK");
                }
                return;
            }
            if (retVal.machineid == null || retVal.version == null || retVal.dllname == null || retVal.symbolicname == null)
            {
                if (!isInit)
                {
                    _displayAlert(BrivaVo.ConnectHub3.Maui.Properties.Resources.Settings, BrivaVo.ConnectHub3.Maui.Properties.Resources.PrinterInfoErrorMsg, "OK");
                }
                return;
            }
            if (retVal.machineid != _printerModel.MachineID)
            {
                if (!isInit)
                {
                    _displayAlert(BrivaVo.ConnectHub3.Maui.Properties.Resources.Settings, BrivaVo.ConnectHub3.Maui.Properties.Resources.WrongMachine, "OK");
                }
                return;
            }

            // When the found symbolic name already equals the stored port, only the buttons are
            // enabled and the port is left unchanged.
            if (Equals(_printerModel.GetPort()!.ToString(), retVal.symbolicname))
            {
                this.IsEnableOKButton = true;
                OkButtonColor = "#4472C4";
                this.IsEnableRegisterPrinter = true;
                return;
            }
            this.IsEnableOKButton = true;
            OkButtonColor = "#4472C4";
            this.IsEnableRegisterPrinter = true;
            this.FirmwareVersion = GetVersionForDisplay();
            // A different symbolic name means the printer moved to another USB port, so the
            // model's port is updated from it after the firmware version is refreshed.
            _printerModel.SetPort(Utilities.ParsePort(retVal.symbolicname));
        }

        /// <summary>
        /// A view-only printer needs the user to confirm before it is changed to Registered; in any
        /// other setting the change request is sent without a prompt.
        /// </summary>
        [RelayCommand]
        public async Task RegisterPrinter()
        {
            if (_printerModel.ConnectionSettings == PrinterConnectSettingsEnum.ViewOnly)
            {
                if (await _displayAlertFunc(BrivaVo.ConnectHub3.Maui.Properties.Resources.Settings, String.Format(BrivaVo.ConnectHub3.Maui.Properties.Resources.ChangeStatus, _printerModel.MachineID), "OK", "Cancel"))
                {
                    await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(_printerModel, PrinterConnectSettingsEnum.Connect, true, true);
                }
                else
                {
                    return;
                }
            }
            else
            {
                await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(_printerModel, PrinterConnectSettingsEnum.Connect, true, true);
            }
        }

        [RelayCommand]
        public async Task ConfirmCertificate()
        {
            if(certHash == null)
            {
                return;
            }
            // The printer's machine id is the key passed to the commander. A false result shows
            // PrinterUnselectMsg with an empty title.
            if (!await DIContainer.PrinterCommanderInstance().UpdatePrinterCertHashAsync(_printerModel.MachineID, certHash))
            {
                _displayAlert("", BrivaVo.ConnectHub3.Maui.Properties.Resources.PrinterUnselectMsg, "OK");
            }

        }

        /// <summary>
        /// OK only closes the dialog, because the checks already applied their changes, including
        /// any USB port update.
        /// </summary>
        [RelayCommand]
        public Task OKClicked()
        {
            _close();
            return Task.CompletedTask;
        }

        /// <summary>
        /// After the user confirms, the printer is removed, a Deleted alert is shown and the dialog
        /// is closed, and the event handlers are detached last. Cancelling changes
        /// nothing.
        /// </summary>
        [RelayCommand]
        public async Task DeletePrinter()
        {
            if (await _displayAlertFunc(BrivaVo.ConnectHub3.Maui.Properties.Resources.Settings, string.Format(BrivaVo.ConnectHub3.Maui.Properties.Resources.DeleteSelectedMachine, _printerModel.MachineID), "OK", "Cancel"))
            {
                await this.DeletePressed();
                _displayAlert("Settings", BrivaVo.ConnectHub3.Maui.Properties.Resources.Deleted, "OK");
                // Delete printer, then close dialog.
                _close();
                DetachHandlers();
            }
        }

        private void DetachHandlers()
        {
            _printerModel.PropertyChanged -= PrinterModel_PropertyChanged;
            _printerModel.Parameter.PropertyChanged -= Parameter_PropertyChanged;
            DIContainer.PrinterCommanderInstance().PropertyChanged -= PrinterCommander_PropertyChanged;
        }

        /// <summary>
        /// Unregisters the machine id from the commander before removing it from the event
        /// scheduler. A scheduler failure is only logged, so the deletion still reports success.
        /// </summary>
        private Task DeletePressed()
        {
            // Stop communication.
            DIContainer.PrinterCommanderInstance().UnRegisterPrinter(_printerModel.MachineID);

            // Delete event's printer.
            if (!DIContainer.EventSchedulerInstance().DeletePrinter(_printerModel.MachineID))
            {
                Log.logger.Error($"Failed to delete printer.");
            }

            return Task.CompletedTask;
        }

        [RelayCommand]
        public void CancelClicked()
        {
            _close();
        }

        /// <summary>
        /// Divides each base size by the display density, so at density 2 TextSizeLL is 15 and
        /// ButtonWidth is 50. SearchButtonScale is multiplied instead, giving 2. Margin1 uses the
        /// already scaled SpaceS, which gives 10.
        /// </summary>
        public void UpdateContentsSize(double density)
        {
            TextSizeLL = 30 / density;
            TextSizeL = 25 / density;
            TextSizeM = 20 / density;
            TextSizeS = 15 / density;
            TextSizeSS = 10 / density;
            SpaceLLL = 70 / density;
            SpaceLL = 50 / density;
            SpaceL = 40 / density;
            SpaceM = 30 / density;
            SpaceS = 20 / density;
            SpaceSS = 10 / density;
            SpaceSSS = 5 / density;
            ViewArea = 400 / density;
            DescriptionArea = 300 / density;
            ButtonHeight = 30 / density;
            ButtonConnectionWidth = 140 / density;
            ButtonDisconnectWidth = 120 / density;
            ButtonWidth = 100 / density;
            PickerScale = 1 / density;
            SearchButtonScale = 1 * density;

            Margin1 = new Thickness(SpaceS, 0, 0, 0);
            if (density == 1)
            {
                Margin2 = new Thickness(0, 0, 0, 0);
            }
            else
            {
                // Pulls Margin2 up and left by an amount that grows with density. At density 2,
                // 76.7 × ln 2 + 26.6 ≈ 79.8 gives a left margin of −79.8, and 2.86 × 2 gives a top
                // margin of −5.72.
                Margin2 = new Thickness(-(76.7 * Math.Log(density) + 26.6), -(2.86 * density), 0, 0);
            }
            Margin3 = new Thickness(-3 / density, 0, 0, 0);
        }

        /// <summary>
        /// Order matters: a null model, Undetected and None win first, then an Untrusted display
        /// state, then the ViewOnly and Blocked settings. Only after these does the icon come from
        /// the connection status: its entry in IconDatas, else the shared Styles.IconDatas entry.
        /// </summary>
        private void UpdateStatusIcon(PrinterModel? model)
        {
            if (model is null)
            {
                ConnectStatusIcon = IconDatas[PrinterConnectStatusEnum.None];
                return;
            }
            if (model.ConnectionStatus == PrinterConnectStatusEnum.Undetected)
            {
                ConnectStatusIcon = IconDatas[PrinterConnectStatusEnum.Undetected];
                return;
            }
            if (model.ConnectionStatus == PrinterConnectStatusEnum.None)
            {
                ConnectStatusIcon = IconDatas[PrinterConnectStatusEnum.None];
                return;
            }
            if (model.DisplayStatus == PrinterDisplayStatusEnum.Untrusted)
            {
                ConnectStatusIcon = IconDatas[PrinterConnectStatusEnum.Blocked];
                return;
            }
            if (model.ConnectionSettings == PrinterConnectSettingsEnum.ViewOnly)
            {
                ConnectStatusIcon = IconDatas[PrinterConnectStatusEnum.Blocked_View];
                return;
            }

            if (model.ConnectionSettings == PrinterConnectSettingsEnum.Blocked)
            {
                ConnectStatusIcon = IconDatas[PrinterConnectStatusEnum.Blocked];
                return;
            }
            ConnectStatusIcon = IconDatas.TryGetValue(model.ConnectionStatus, out var icon) ? icon : Utility.Styles.IconDatas[model.ConnectionStatus];
        }

        /// <summary>
        /// Prefers VER and falls back to FIRMWARE_VERSION when VER is empty. Text that parses as a
        /// Version is padded to two digits per part, for example "1.2.3" becoming "1.02.03";
        /// otherwise the raw text is returned unchanged.
        /// </summary>
        private string GetVersionForDisplay()
        {
            string verKey = string.IsNullOrEmpty(_printerModel.Parameter.GetParameter("VER")?.ToString()) ? "FIRMWARE_VERSION" : "VER";
            string fVersion = _printerModel.Parameter.GetParameter(verKey)?.ToString() ?? string.Empty;
            if (!string.IsNullOrEmpty(fVersion) && Version.TryParse(fVersion, out Version? version))
            {
                fVersion = version.Major.ToString() + "." + version.Minor.ToString().PadLeft(2, '0');
                if (version.Build >= 0) fVersion += "." + version.Build.ToString().PadLeft(2, '0');
                if (version.Revision >= 0) fVersion += "." + version.Revision.ToString().PadLeft(2, '0');
            }
            return fVersion;
        }

        /// <summary>
        /// Unlike GetVersionForDisplay, a change to either version key shows that parameter's raw
        /// value from the sender without padding. A SECURITY change re-evaluates whether
        /// certificate confirmation is shown.
        /// </summary>
        private void Parameter_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FIRMWARE_VERSION" || e.PropertyName == "VER")
            {
                // Update version info.
                FirmwareVersion = (sender as PrinterParameter)?.GetParameter(e.PropertyName)?.ToString() ?? string.Empty;
            }
            if (e.PropertyName == "SECURITY")
            {
                IsShowCertConnect = isRestrictedModel();
            }
        }
    }
}
