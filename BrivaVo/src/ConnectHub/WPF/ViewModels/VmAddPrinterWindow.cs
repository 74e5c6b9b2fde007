/*
 * Drives the add-printer dialog. The user picks Ethernet or USB, and a check command looks the
 * printer up, fills the selected machine ID, version, DLL name and, for USB, symbolic name, then
 * moves from the register phase to the confirm phase. OK then registers the printer through the
 * shared printer commander. Before that, it strips the port from any other printer already using
 * the same address or symbolic name and marks it Error unless it is Offline. It then requests the
 * Connect (registered) setting, the value the other dialogs use, and rebuilds the printer list.
 * The window supplies closing, message boxes and list editing through the delegate properties,
 * and each step is skipped when its delegate is left null.
 */
using BrivaVo.Common.Utility;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    internal class VmAddPrinterWindow : ViewModel
    {
        /// <summary>
        /// Message row built with the add-printer text, a zeroed four-byte address and the
        /// Unregistered state; after a successful registration it is removed from the printer list,
        /// and Remove simply returns false when the row is not present.
        /// </summary>
        private readonly AddPrinterItem addMessagePrinterItem = new AddPrinterItem(Resources.AddPrinterMsg, new IPAddress(new byte[4]), PrinterConnectSettingsEnum.DisConnect);

        #region コンストラクタ

        // EthernetRadioBtn/USBRadioBtn双方向バインドのため初期指定
        public VmAddPrinterWindow()
        {
            // The system command is assigned here rather than lazily because its backing field is
            // readonly.
            this._systemCommand = new DelegateCommand<object>(this.SystemCommandExecute);
            // Assigning through the property raises change notification for the bound radio
            // button; USBRadioBtn keeps its default of false.
            EthernetRadioBtn = true;

            // The USB searcher comes from a DLL loaded by file name, and GetDriverList is invoked
            // as a static member (null target); if the assembly or type is missing, the
            // null-conditional chain leaves drivers null.
            Assembly? asm = DIContainer.DLLManagerInstance().GetDllAssembly("USBPrinterSearch.dll");
            searcherType = asm?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher");
            object? drivers = searcherType?.InvokeMember("GetDriverList",
                                                         BindingFlags.InvokeMethod, null, null,
                                                         new object[] { });

            // Anything other than a List<string>, including null, returns early and leaves
            // USBDeviceList empty, so a later USB check finds no item at SelectedDeviceIndex.
            if ( drivers is not List<string> printerList ) {
                return;
            }
            // Each driver name is wrapped in a DriverName so the list can bind to its Name
            // property.
            foreach ( string printer in printerList ) {
                this.USBDeviceList.Add(new DriverName(printer));
            }
        }

        #endregion

        #region システムコマンド

        /// <summary>
        /// Row model for one printer in PrinterList. When it is built from a PrinterModel, it
        /// subscribes to that model's PropertyChanged so Port and ConnectionSettings changes flow
        /// into Address, Connection and the status image without a list rebuild.
        /// </summary>
        public class AddPrinterItem : ViewModel
        {
            private PrinterConnectSettingsEnum _connection;
            private string _machineid = string.Empty;
            private string _name = string.Empty;
            private string _address = string.Empty;
            private Brush _connectionSettingColor = new SolidColorBrush(Colors.Gray);
            private string _connectionSettingName = string.Empty;
            /// <summary>
            /// Starts with the Loading image; both constructors replace it once
            /// Connection is known.
            /// </summary>
            private BitmapFrame _connectionSettingImage = GetConnectionSettingImage(PrinterConnectSettingsEnum.Loading);

            /// <summary>
            /// MachineID and Name both take the same string; for the message row, that means the
            /// message text fills both.
            /// </summary>
            public AddPrinterItem(string machineid, IPAddress address, PrinterConnectSettingsEnum connectionSetting)
            {
                this.MachineID = machineid;
                this.Name = machineid;
                this.Address = address.ToString();
                this.Connection = connectionSetting;
                // The image is chosen after Connection is set, so it matches the stored state
                // rather than the field default.
                this.ConnectionSettingImage = GetConnectionSettingImage(this.Connection);
            }

            public AddPrinterItem(PrinterModel model)
            {
                this.MachineID = model.MachineID;
                this.Name = model.MachineID;
                this.Address = model.GetPort().ToString() ?? string.Empty;
                this.Connection = model.ConnectionSettings;
                this.ConnectionSettingImage = GetConnectionSettingImage(this.Connection);

                PropertyChangedEventManager.AddHandler(model, this.Model_PropertyChanged, string.Empty);
            }

            /// <summary>
            /// Only the Port and ConnectionSettings names are handled; any other property name, and
            /// any sender that is not a PrinterModel, is ignored.
            /// </summary>
            private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if ( sender is not PrinterModel model )
                {
                    return;
                }
                switch ( e.PropertyName )
                {
                    case "Port":
                        this.Address = model.GetPort().ToString() ?? string.Empty;
                        break;
                    case "ConnectionSettings":
                        // The image is rebuilt only on a real change, because each call encodes a
                        // new PNG and yields a new BitmapFrame that always counts as a change.
                        if ( this.Connection != model.ConnectionSettings )
                        {
                            this.Connection = model.ConnectionSettings;
                            this.ConnectionSettingImage = GetConnectionSettingImage(this.Connection);
                        }
                        break;
                }
            }

            /// <summary>
            /// Writes the resource bitmap for the setting into a memory stream as PNG and decodes
            /// it as a WPF BitmapFrame. Connect, ViewOnly and Loading each have their own image;
            /// every other value, such as DisConnect or Unsupported, gets the unknown image.
            /// </summary>
            private static BitmapFrame GetConnectionSettingImage(PrinterConnectSettingsEnum connectionSetting)
            {
                MemoryStream ms = new();
                switch ( connectionSetting )
                {
                    case PrinterConnectSettingsEnum.Connect:
                        Resources.registered_image.Save(ms, ImageFormat.Png);
                        break;
                    case PrinterConnectSettingsEnum.ViewOnly:
                        Resources.viewonly_image.Save(ms, ImageFormat.Png);
                        break;
                    case PrinterConnectSettingsEnum.Loading:
                        Resources.loading_image.Save(ms, ImageFormat.Png);
                        break;
                    default:
                        Resources.unknown_image.Save(ms, ImageFormat.Png);
                        break;
                }
                return BitmapFrame.Create(ms);
            }

            public string MachineID
            {
                get
                {
                    return this._machineid;
                }
                set
                {
                    // Setters in this class raise PropertyChanged only when the value differs, so
                    // reassigning the same text from the model stays silent.
                    if ( value != this._machineid )
                    {
                        this._machineid = value;
                        RaisePropertyChanged(nameof(this.MachineID));
                    }
                }
            }

            public string Name
            {
                get
                {
                    return this._name;
                }
                set
                {
                    if ( value != this._name )
                    {
                        this._name = value;
                        RaisePropertyChanged(nameof(this.Name));
                    }
                }
            }

            public string Address
            {
                get
                {
                    return this._address;
                }
                set
                {
                    if ( value != this._address )
                    {
                        this._address = value;
                        RaisePropertyChanged(nameof(this.Address));
                    }
                }
            }

            public PrinterConnectSettingsEnum Connection
            {
                get
                {
                    return this._connection;
                }
                set
                {
                    if ( value != this._connection )
                    {
                        this._connection = value;
                        RaisePropertyChanged(nameof(this.Connection));
                    }
                }
            }

            public Brush ConnectionColor
            {
                get
                {
                    return this._connectionSettingColor;
                }
                set
                {
                    // Brushes compare by reference here, so a new brush of the same colour still
                    // counts as a change.
                    if ( value != this._connectionSettingColor )
                    {
                        this._connectionSettingColor = value;
                        RaisePropertyChanged(nameof(this.ConnectionColor));
                    }
                }
            }

            public string ConnectionName
            {
                get
                {
                    return this._connectionSettingName;
                }
                set
                {
                    if ( value != this._connectionSettingName )
                    {
                        this._connectionSettingName = value;
                        RaisePropertyChanged(nameof(this.ConnectionName));
                    }
                }
            }

            public BitmapFrame ConnectionSettingImage
            {
                get
                {
                    return this._connectionSettingImage;
                }
                set
                {
                    // BitmapFrame also compares by reference, so every frame from
                    // GetConnectionSettingImage is treated as new.
                    if ( value != this._connectionSettingImage )
                    {
                        this._connectionSettingImage = value;
                        RaisePropertyChanged(nameof(this.ConnectionSettingImage));
                    }
                }
            }
        }

        // 追加
        public Action? CloseWindow { get; set; }
        /// <summary>
        /// List edits go through these window-supplied delegates, so PrinterList changes only when
        /// the window has set them.
        /// </summary>
        public Action<ObservableCollection<AddPrinterItem>, AddPrinterItem>? AddAction { get; set; }

        // 削除
        public Action<ObservableCollection<AddPrinterItem>, AddPrinterItem>? RemoveAction { get; set; }

        // クリア
        public Action<ObservableCollection<AddPrinterItem>>? ClearAction { get; set; }

        // 追加
        public Action<ObservableCollection<AddStatusItem>, AddStatusItem>? AddSettingAction { get; set; }

        // クリア
        public Action<ObservableCollection<AddStatusItem>>? ClearSettingAction { get; set; }

        // メッセージボックスの表示
        public Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>? ShowMessageBox { get; set; }

        // プリンタ登録ウィンドウの表示
        public Action? AddPrinterAction { get; set; }
        /// <summary>
        /// Invoked by DriverListCommand; when unset, the driver button does nothing.
        /// </summary>
        public Action? ShowDriverDownload { get; set; }

        #endregion

        #region バインド変数

        /// <summary>
        /// RegisterPhase and ConfirmPhase are always set as a pair by PressConnectionCheckBtn and
        /// PressBackBtn, so after either call exactly one is true; the dialog opens in the register
        /// phase.
        /// </summary>
        private bool _registerPhase = true;

        public bool RegisterPhase
        {
            get
            {
                return this._registerPhase;
            }
            set
            {
                // The setters of this view model raise PropertyChanged on every assignment, even
                // when the value is unchanged.
                this._registerPhase = value;
                RaisePropertyChanged(nameof(this.RegisterPhase));
            }
        }

        private bool _confirmPhase;
        public bool ConfirmPhase
        {
            get
            {
                return this._confirmPhase;
            }
            set
            {
                this._confirmPhase = value;
                RaisePropertyChanged(nameof(this.ConfirmPhase));
            }
        }

        /// <summary>
        /// EthernetRadioBtn and USBRadioBtn are separate flags; RegisterPrinter runs the Ethernet
        /// branch when the first is true and then the USB branch when the second is true.
        /// </summary>
        private bool _ethernetRadioBtn = true;
        public bool EthernetRadioBtn
        {
            get
            {
                return this._ethernetRadioBtn;
            }
            set
            {
                this._ethernetRadioBtn = value;
                RaisePropertyChanged(nameof(this.EthernetRadioBtn));
            }
        }

        private bool _uSBRadioBtn;
        public bool USBRadioBtn
        {
            get
            {
                return this._uSBRadioBtn;
            }
            set
            {
                this._uSBRadioBtn = value;
                RaisePropertyChanged(nameof(this.USBRadioBtn));
            }
        }

        private string _selectedPrinterAddressFirstSegment = string.Empty;
        public string SelectedPrinterAddressFirstSegment
        {
            get
            {
                return this._selectedPrinterAddressFirstSegment;
            }
            set
            {
                this._selectedPrinterAddressFirstSegment = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterAddressFirstSegment));
            }
        }

        private string _selectedPrinterAddressSecondSegment = string.Empty;
        public string SelectedPrinterAddressSecondSegment
        {
            get
            {
                return this._selectedPrinterAddressSecondSegment;
            }
            set
            {
                this._selectedPrinterAddressSecondSegment = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterAddressSecondSegment));
            }
        }

        private string _selectedPrinterAddressThirdSegment = string.Empty;
        public string SelectedPrinterAddressThirdSegment
        {
            get
            {
                return this._selectedPrinterAddressThirdSegment;
            }
            set
            {
                this._selectedPrinterAddressThirdSegment = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterAddressThirdSegment));
            }
        }

        private string _selectedPrinterAddressLastSegment = string.Empty;
        public string SelectedPrinterAddressLastSegment
        {
            get
            {
                return this._selectedPrinterAddressLastSegment;
            }
            set
            {
                this._selectedPrinterAddressLastSegment = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterAddressLastSegment));
            }
        }

        private DelegateCommand? _checkEtherConnectCommand;

        public DelegateCommand CheckEtherConnectCommand
        {
            get
            {
                // Created on first read and then reused; the method it wraps is async void, so the
                // search finishes after the command returns.
                this._checkEtherConnectCommand ??= new DelegateCommand(CheckEthernetPrinterAsync);
                return this._checkEtherConnectCommand;
            }
        }

        private ObservableCollection<DriverName> _uSBDeviceList = new();

        public ObservableCollection<DriverName> USBDeviceList
        {
            get
            {
                return this._uSBDeviceList;
            }
            set
            {
                this._uSBDeviceList = value;
                RaisePropertyChanged(nameof(this.USBDeviceList));
            }
        }

        /// <summary>
        /// Index into USBDeviceList chosen in the view; it starts at 0, and an index past the end
        /// throws inside the USB check's try and is reported there as printer not found.
        /// </summary>
        private int _selectedDeviceIndex;
        /// <summary>
        /// Holds the reflected searcher type; only the constructor reads it.
        /// </summary>
        private System.Type? searcherType;

        public int SelectedDeviceIndex
        {
            get
            {
                return this._selectedDeviceIndex;
            }
            set
            {
                this._selectedDeviceIndex = value;
                RaisePropertyChanged(nameof(this.SelectedDeviceIndex));
            }
        }

        private DelegateCommand? _driverListCommand;

        public DelegateCommand DriverListCommand
        {
            get
            {
                this._driverListCommand ??= new DelegateCommand(OpenDriverListWindow);
                return this._driverListCommand;
            }
        }

        private void OpenDriverListWindow()
        {
            this.ShowDriverDownload?.Invoke();
        }

        private DelegateCommand? _checkUSBConnectCommand;

        public DelegateCommand CheckUSBConnectCommand
        {
            get
            {
                // The async lambda returns to the command at the first await; exceptions from the
                // search are caught inside CheckUSBPrinterAsync.
                this._checkUSBConnectCommand ??= new DelegateCommand(async () => await CheckUSBPrinterAsync());
                return this._checkUSBConnectCommand;
            }
        }

        private DelegateCommand? _cancelCommand;

        public DelegateCommand CancelCommand
        {
            get
            {
                this._cancelCommand ??= new DelegateCommand(CancelPressed);
                return this._cancelCommand;
            }
        }

        private void CancelPressed()
        {
            CloseWindow?.Invoke();
        }

        private string _selectedPrinterName = string.Empty;
        public string SelectedPrinterName
        {
            get
            {
                return this._selectedPrinterName;
            }
            set
            {
                this._selectedPrinterName = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterName));
            }
        }

        private string _selectedPrinterAddress = string.Empty;
        public string SelectedPrinterAddress
        {
            get
            {
                return this._selectedPrinterAddress;
            }
            set
            {
                this._selectedPrinterAddress = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterAddress));
            }
        }

        private string _printerDriverName = string.Empty;
        public string PrinterDriverName
        {
            get
            {
                return this._printerDriverName;
            }
            set
            {
                this._printerDriverName = value;
                RaisePropertyChanged(nameof(this.PrinterDriverName));
            }
        }

        private string _firmwareVersion = string.Empty;
        public string FirmwareVersion
        {
            get
            {
                return this._firmwareVersion;
            }
            set
            {
                this._firmwareVersion = value;
                RaisePropertyChanged(nameof(this.FirmwareVersion));
            }
        }

        private DelegateCommand? _okCommand;

        public DelegateCommand OkCommand
        {
            get
            {
                // The OK command awaits registration before closing, so the window closes after
                // RegisterPrinter ends, whether it succeeded, showed a warning, or had an error
                // reported by ApplyPressed.
                this._okCommand ??= new DelegateCommand(async () => await OKPressed());
                return this._okCommand;
            }
        }

        private async Task OKPressed()
        {
            await ApplyPressed();
            CloseWindow?.Invoke();
        }

        private DelegateCommand? _backBtnCommand;

        public DelegateCommand BackBtnCommand
        {
            get
            {
                this._backBtnCommand ??= new DelegateCommand(PressBackBtn);
                return this._backBtnCommand;
            }
        }

        /// <summary>
        /// Returns to the register phase; the values from the last check stay in place until the
        /// next check overwrites them.
        /// </summary>
        private void PressBackBtn()
        {
            RegisterPhase = true;
            ConfirmPhase = false;
        }

        /// <summary>
        /// Moves to the confirm phase; the checks call it only after finding a machine ID that is
        /// not yet in the commander's PrinterList.
        /// </summary>
        private void PressConnectionCheckBtn()
        {
            this.RegisterPhase = false;
            this.ConfirmPhase = true;
        }

        /// <summary>
        /// Re-entry guard: a second apply while the first registration is still awaiting returns at
        /// once instead of registering twice.
        /// </summary>
        private bool _isAppling;

        private async Task ApplyPressed()
        {
            if ( this._isAppling )
            {
                return;
            }
            try {
                this._isAppling = true;
                // Any exception from RegisterPrinter is reported to the user, and the flag is cleared in
                // finally so a failed attempt never blocks the next one.
                await RegisterPrinter();
            } catch {
                // 登録に失敗した場合はメッセージを表示する
                ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
            } finally {
                this._isAppling = false;
            }
        }

        /// <summary>
        /// Joins the segments, parses the address and asks the DLL manager to search it. On
        /// success, it copies machine ID, version and DLL name into the selected fields. It moves
        /// to the confirm phase only when that machine ID is not yet registered; a known ID gets a
        /// warning and stays in the register phase.
        /// </summary>
        private async void CheckEthernetPrinterAsync()
        {
            // Stored before parsing, so SelectedPrinterAddress holds the joined text even when it
            // turns out to be invalid.
            this.SelectedPrinterAddress = $"{this.SelectedPrinterAddressFirstSegment}.{this.SelectedPrinterAddressSecondSegment}.{this.SelectedPrinterAddressThirdSegment}.{this.SelectedPrinterAddressLastSegment}";
            IPAddress searchAddr;
            try {
                searchAddr = IPAddress.Parse(SelectedPrinterAddress);
            } catch {
                // The invalid-address message is written into SelectedPrinterName and shown from
                // there, so the bound name field shows it as well.
                this.SelectedPrinterName = Resources.InvalidIPAddress;
                ShowMessageBox?.Invoke(SelectedPrinterName, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // EVLEBEXSearch signals success through "result" and carries the found values;
            // any null among them becomes an empty string below.
            var found = await DIContainer.DLLManagerInstance().EVLEBEXSearch(searchAddr);
            string? machineid = (string?)found["machineid"], version = (string?)found["version"], dllname = (string?)found["dllname"];
            // The certificate hash the search read, stored at registration for the TLS check.
            this._selectedCertHash = (string?)found["certhash"] ?? string.Empty;
            if ( (bool?)found["result"] != true )
            {
                ShowMessageBox?.Invoke(Resources.PrinterNotFoundCheckConnection, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            this.SelectedPrinterName = machineid ?? string.Empty;
            this.SelectedPrinterVersion = version ?? string.Empty;
            this.SelectedDllName = dllname ?? string.Empty;
            // FirmwareVersion mirrors the found version for display in the confirm phase.
            this.FirmwareVersion = this.SelectedPrinterVersion;

            // A machine ID already in the list is not re-registered from here: an Unsupported
            // connection setting gets the unsupported message, and any other setting gets the
            // already-registered message with the ID on a new line.
            if ( DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(this.SelectedPrinterName) )
            {
                if ( DIContainer.PrinterCommanderInstance().PrinterList[this.SelectedPrinterName].ConnectionSettings == PrinterConnectSettingsEnum.Unsupported )
                {
                    ShowMessageBox?.Invoke(Resources.UnsupportedMessage,
                        Resources.PrinterRegistration,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else
                {
                    ShowMessageBox?.Invoke($"{Resources.RegisteredPrinterMsg}\r\n{this.SelectedPrinterName}",
                        Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                PressConnectionCheckBtn();
            }
        }

        /// <summary>
        /// Searches by the driver name selected in USBDeviceList. Unlike the Ethernet check, it
        /// also keeps the symbolic name, which RegisterPrinter uses as the port. Any machine ID
        /// already registered gets the already-registered message, whatever its connection setting.
        /// </summary>
        private async Task CheckUSBPrinterAsync()
        {
            DLLManager dLLManager = DIContainer.DLLManagerInstance();
            try {
                DLLManager.USBSearchPrinterResult result = await dLLManager.USBSearchPrinterByDriverName(this.USBDeviceList[this.SelectedDeviceIndex].Name);
                // Recorded right after the search returns and before the result is tested, so it
                // shows the last driver tried even when nothing was found.
                this.PrinterDriverName = this.USBDeviceList[this.SelectedDeviceIndex].Name;

                // 見つからなかった
                if ( result.result == false )
                {
                    ShowMessageBox?.Invoke(Resources.PrinterNotFoundCheckConnection, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                this.SelectedPrinterName = result.machineid ?? string.Empty;
                this.SelectedPrinterVersion = result.version ?? string.Empty;
                this.SelectedDllName = result.dllname ?? string.Empty;
                // Without a symbolic name, the USB branch of RegisterPrinter stops with the
                // failure message.
                this.SelectedSymbolicName = result.symbolicname ?? string.Empty;
                this.FirmwareVersion = this.SelectedPrinterVersion;

                if ( DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(this.SelectedPrinterName) )
                {
                    ShowMessageBox?.Invoke($"{Resources.RegisteredPrinterMsg}\r\n{this.SelectedPrinterName}", Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else
                {
                    this.PressConnectionCheckBtn();
                }
            } catch {
                // Any exception, including a bad SelectedDeviceIndex or a failing search, is
                // reported the same way as a printer that was not found.
                ShowMessageBox?.Invoke(Resources.PrinterNotFoundCheckConnection, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string _selectedSymbolicName = string.Empty;
        public string SelectedSymbolicName
        {
            get
            {
                return this._selectedSymbolicName;
            }
            set
            {
                this._selectedSymbolicName = value;
                RaisePropertyChanged(nameof(this.SelectedSymbolicName));
            }
        }

        private string _selectedPrinterVersion = string.Empty;
        public string SelectedPrinterVersion
        {
            get
            {
                return this._selectedPrinterVersion;
            }
            set
            {
                this._selectedPrinterVersion = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterVersion));
            }
        }

        private string _selectedCertHash = string.Empty;

        private string _selectedDllName = string.Empty;
        public string SelectedDllName
        {
            get
            {
                return this._selectedDllName;
            }
            set
            {
                this._selectedDllName = value;
                RaisePropertyChanged(nameof(this.SelectedDllName));
            }
        }

        private string _address = string.Empty;
        public string Address
        {
            get
            {
                return this._address;
            }
            set
            {
                if ( value != this._address )
                {
                    this._address = value;
                    RaisePropertyChanged(nameof(this.Address));
                }
            }
        }

        #endregion

        #region バインド変数

        private ObservableCollection<AddPrinterItem> _printerList = new();

        /// <summary>
        /// Rebuilds PrinterList from the commander: it clears the list through ClearAction, then
        /// adds a fresh AddPrinterItem per model in dictionary order, each subscribed to its model.
        /// If either delegate is unset, that step is skipped, but PropertyChanged for PrinterList
        /// is raised regardless.
        /// </summary>
        private void UpdatePrinterModel()
        {
            this.ClearAction?.Invoke(this._printerList);
            foreach ( KeyValuePair<string, PrinterModel> item in DIContainer.PrinterCommanderInstance().PrinterList )
            {
                this.AddAction?.Invoke(this._printerList, new AddPrinterItem(item.Value));
            }
            RaisePropertyChanged(nameof(this.PrinterList));
        }

        // プリンタ情報のリストのプロパティ
        public ObservableCollection<AddPrinterItem> PrinterList
        {
            get
            {
                return this._printerList;
            }
            set
            {
                this._printerList = value;
                RaisePropertyChanged(nameof(this.PrinterList));
            }
        }

        /// <summary>
        /// Starts at -1, the selector value for no selected row.
        /// </summary>
        private int _selectedPrinterIndex = -1;
        public int SelectedPrinterIndex
        {
            get
            {
                return this._selectedPrinterIndex;
            }
            set
            {
                this._selectedPrinterIndex = value;
                RaisePropertyChanged(nameof(this.SelectedPrinterIndex));
            }
        }

        #endregion

        #region バインディングコマンド

        private readonly DelegateCommand<object> _systemCommand;
        public DelegateCommand<object> SystemCommand
        {
            get
            {
                return this._systemCommand;
            }
        }
        /// <summary>
        /// Only the string "close" closes the window; null, other strings and non-string parameters
        /// are ignored.
        /// </summary>
        private void SystemCommandExecute(object? x)
        {
            string? command = x as string;
            if ( command is not null && command.Equals("close") )
            {
                CloseWindow?.Invoke();
            }
        }

        /// <summary>
        /// Wraps a driver name so the USB list binds to its Name property.
        /// </summary>
        public class DriverName
        {
            public string Name { get; set; }
            public DriverName(string name)
            {
                this.Name = name;
            }
        }

        /// <summary>
        /// Pairs a connection setting with a display name and brush, the item type that
        /// AddSettingAction and ClearSettingAction edit.
        /// </summary>
        public class AddStatusItem
        {
            public PrinterConnectSettingsEnum PrinterConnectSettings { get; set; }
            public string Name { get; private set; }
            public Brush Color { get; private set; }
            public AddStatusItem(PrinterConnectSettingsEnum printerConnectSettings, string name, Brush color)
            {
                this.PrinterConnectSettings = printerConnectSettings;
                this.Name = name;
                this.Color = color;
            }
        }

        /// <summary>
        /// プリンタ登録処理
        /// </summary>
        private async Task RegisterPrinter()
        {
            // IP、USBの登録情報が存在してなかったらエラー
            if ( string.IsNullOrEmpty(this.SelectedPrinterName) || string.IsNullOrEmpty(this.SelectedPrinterVersion) )
            {
                // Both values come only from a successful check, so registering before any check,
                // or after a search that returned no version, stops here before either connection
                // branch.
                ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Ethernet 接続
            if ( this.EthernetRadioBtn )
            {
                // SelectedPrinterAddress is set only by the Ethernet check, so an Ethernet
                // registration without a prior check ends here.
                if ( string.IsNullOrEmpty(this.SelectedPrinterAddress) )
                {
                    ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                IPAddress? address;
                if ( IPAddress.TryParse(this.SelectedPrinterAddress, out address) == true )
                {
                    // 登録予定のIPアドレスがすでに登録済みかをチェック
                    // 登録済みにのものであれば、addressプロパティを00.00.00.00にして無効化する
                    foreach ( KeyValuePair<string, PrinterModel> model in DIContainer.PrinterCommanderInstance().PrinterList )
                    {
                        if ( object.Equals(model.Value.GetPort(), address) == true && !object.Equals(model.Key, this.SelectedPrinterName) )
                        {
                            model.Value.SetPort(new IPAddress(new byte[4]));
                            if ( model.Value.ConnectionStatus != PrinterConnectStatusEnum.Offline )
                            {
                                model.Value.ConnectionStatus = PrinterConnectStatusEnum.Error;
                            }
                        }
                    }

                    // A known machine ID only has its port moved when it differs; every path in
                    // this block returns, so the USB branch is never reached from it.
                    if ( DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(this.SelectedPrinterName) == true )
                    {
                        // プリント登録済み 機番だったらアドレスだけ変更する
                        PrinterModel printer = DIContainer.PrinterCommanderInstance().PrinterList[this.SelectedPrinterName];

                        // 登録済みアドレスと差異があったら変更する
                        if ( object.Equals(printer.GetPort(), address) == false )
                        {
                            // A false from SetPort aborts without refreshing the list or
                            // restarting the printer.
                            if ( printer.SetPort(address) == false )
                            {
                                return;
                            }
                            // The list is rebuilt before the restart request so the new address
                            // shows at once.
                            this.UpdatePrinterModel();
                            // オフラインステータス以外だったら、立ち上げに行く
                            if ( printer.ConnectionStatus != PrinterConnectStatusEnum.Offline )
                            {
                                await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printer, PrinterConnectSettingsEnum.Connect, true, false);
                            }

                            return;
                        }
                        return;
                    }
                    else
                    {
                        // New machine ID: the commander registers it with the IP address as its
                        // port, and on success the model is read back by that machine ID key.
                        if ( await DIContainer.PrinterCommanderInstance().RegisterPrinter(this.SelectedPrinterName, this.SelectedPrinterVersion, address, this.SelectedDllName, this._selectedCertHash) == true )
                        {
                            _ = this._printerList.Remove(this.addMessagePrinterItem);
                            PrinterModel printerModel = DIContainer.PrinterCommanderInstance().PrinterList[this.SelectedPrinterName];
                            // The unsupported warning does not stop the flow; an Unsupported printer
                            // still gets the Connect request below.
                            if ( printerModel.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported )
                            {
                                ShowMessageBox?.Invoke(Resources.UnsupportedMessage,
                                    Resources.PrinterRegistration,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            // 起動
                            await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printerModel, PrinterConnectSettingsEnum.Connect, true, false);
                            // The list is rebuilt only after the connect request has been awaited,
                            // so the rows show the settings as they stand after start-up.
                            this.UpdatePrinterModel();
                        }
                        else
                        {
                            ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                }
            }

            // USB接続
            if ( this.USBRadioBtn )
            {
                // シンボリック名が存在していなかったらエラー
                if ( string.IsNullOrEmpty(this.SelectedSymbolicName) )
                {
                    ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 登録予定のシンボリックがすでに別の機番で登録済みかをチェック
                // 登録済みであれば、ポートを空にして無効化する
                foreach ( KeyValuePair<string, PrinterModel> model in DIContainer.PrinterCommanderInstance().PrinterList )
                {
                    // Same clash rule as Ethernet, keyed on the symbolic name: another machine ID
                    // holding it has its port set to an empty string and, unless Offline, its
                    // status set to Error.
                    if ( object.Equals(model.Value.GetPort(), this.SelectedSymbolicName) && !object.Equals(model.Key, this.SelectedPrinterName) )
                    {
                        model.Value.SetPort(string.Empty);
                        if ( model.Value.ConnectionStatus != PrinterConnectStatusEnum.Offline )
                        {
                            model.Value.ConnectionStatus = PrinterConnectStatusEnum.Error;
                        }
                    }
                }


                // There is no already-registered branch for USB; the commander's RegisterPrinter
                // is called with the symbolic name as port whether or not the machine ID exists.
                if ( await DIContainer.PrinterCommanderInstance().RegisterPrinter(this.SelectedPrinterName, this.SelectedPrinterVersion, this.SelectedSymbolicName, this.SelectedDllName) == true )
                {
                    // Same follow-up as Ethernet: drop the message row, warn on Unsupported, request
                    // Connect, then rebuild the list.
                    _ = this._printerList.Remove(this.addMessagePrinterItem);
                    PrinterModel printerModel = DIContainer.PrinterCommanderInstance().PrinterList[this.SelectedPrinterName];
                    if ( printerModel.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported )
                    {
                        ShowMessageBox?.Invoke(Resources.UnsupportedMessage,
                            Resources.PrinterRegistration,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    // 起動
                    await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printerModel, PrinterConnectSettingsEnum.Connect, true, false);
                    this.UpdatePrinterModel();
                }
                else
                {
                    ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);

                }
            }
        }
        #endregion
    }
}
