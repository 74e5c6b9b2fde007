/*
 * Edits one printer taken from the shared printer list by its machine ID. The constructor loads
 * the model, shows the Ethernet or the USB panel depending on the port type, and fills in the four
 * address boxes and the status choices. The view supplies delegates for closing, message boxes and
 * list changes; each one is called with a null check, so a delegate that is not set is simply
 * skipped. Editing an address box turns OK off until CheckPrinterAsync confirms that the device at
 * the typed address reports the same machine ID. OK then runs ApplyPressed, which moves the
 * address to this printer and requests a registration change, and the window closes.
 */
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using BrivaVo.ConnectHub.WPF.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DrawingImage = System.Drawing.Image;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    /// <summary>
    /// 프린터 편집화면 ViewModel
    /// </summary>
    internal class VmEditPrinterWindow : ViewModel
    {
        /// <summary>
        /// The printer being edited, looked up once in the constructor. ApplyPressed and
        /// CheckPrinterAsync compare other entries against its MachineID.
        /// </summary>
        private PrinterModel model;
        /// <summary>
        /// Registration state copied from the model during construction. Only ConnectSettings reads
        /// it, so later changes to the model do not change it.
        /// </summary>
        private PrinterConnectSettingsEnum setting;
        /// <summary>
        /// Type loaded by reflection from the USB search assembly. It is null when the assembly or
        /// the type is not found, and the ?. calls below then leave the driver name empty.
        /// </summary>
        private Type searcherType;
        private Type printerInfoType;

        /// <summary>
        /// 닫는 시점에 작동
        /// </summary>
        public Action CloseWindow { get; set; }

        /// <summary>
        /// 프린터 추가시
        /// </summary>
        public Action<ObservableCollection<PrinterItem>, PrinterItem> AddAction { get; set; }

        /// <summary>
        /// 프린터 제거시
        /// </summary>
        public Action<ObservableCollection<PrinterItem>, PrinterItem> RemoveAction { get; set; }

        /// <summary>
        /// 프린터 리스트 초기화
        /// </summary>
        public Action<ObservableCollection<PrinterItem>> ClearAction { get; set; }

        /// <summary>
        /// 적용할 수 있는 설정이 추가된 경우
        /// </summary>
        public Action<ObservableCollection<StatusItem>, StatusItem> AddSettingAction { get; set; }

        /// <summary>
        /// 적용 불가능한 설정을 비운 경우
        /// </summary>
        public Action<ObservableCollection<StatusItem>> ClearSettingAction { get; set; }

        /// <summary>
        /// 메시지 박스를 표시할 수 있없는 각 View의 핸들러
        /// </summary>
        public Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> ShowMessageBox { get; set; }

        /// <summary>
        /// DLLManager의 AddPrinterAction
        /// </summary>
        public Action AddPrinterAction { get; set; }

        /// <summary>
        /// IP 주소 초기화 버튼을 눌러 Stream이 설정되지 않았을 때 (기계에 없는 IP 주소)에 추가시킬 pritnerItem
        /// </summary>
        private readonly PrinterItem addMessagePrinterItem = new PrinterItem(Resources.AddPrinterMsg,
                                                                                new IPAddress(new byte[4]),
                                                                                PrinterConnectSettingsEnum.DisConnect);

        /// <summary>
        /// 프린터 편집화면 ViewModel 생성자
        /// </summary>
        /// <param name="machineid">편집할 프린터의 일련번호</param>
        public VmEditPrinterWindow(string machineid)
        {
            // Created first because the SystemCommand property only returns this field and never
            // builds it lazily.
            _systemCommand = new DelegateCommand<object>(SystemCommandExecute);
            // Looks the printer up by machine ID in the list held by the printer commander, so the
            // window edits that same shared instance.
            model = DIContainer.PrinterCommanderInstance().PrinterList[machineid];
            SelectedPrinterName = model.MachineID;
            // Both controls start enabled. Later address edits or a failed check turn OK off
            // again.
            IsEnableStatusComboBox = true;
            IsEnableOKButton = true;

            // A port that is an IPAddress means an Ethernet printer. Any other port object is
            // handled as USB, and its string form is passed on as a symbolic name.
            if (model.GetPort() is IPAddress ipAddress)
            {
                EthernetSelected = Visibility.Visible;
                USBSelected = Visibility.Collapsed;
                // Splits the address into the four editable boxes, while InputPrinterAddress keeps
                // the whole dotted text as the last known address.
                IPAddressToStrings(ipAddress);
                InputPrinterAddress = ipAddress.ToString();
            }
            else
            {
                // An empty port string skips the driver lookup, so PrinterDriverName stays empty
                // while the USB panel is still shown.
                if (!string.IsNullOrEmpty(model.GetPort().ToString()))
                {
                    // The returned assembly may be null, and the ?. chain below then leaves both
                    // types null instead of throwing.
                    Assembly? assembly = DIContainer.DLLManagerInstance().GetDllAssembly("USBPrinterSearch.dll");
                    searcherType = assembly?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher");
                    printerInfoType = assembly?.GetType("BrivaVo.USBPrinterSearch.PrinterInfo");
                    object[] args = new object[] { model.GetPort().ToString() };
                    // Calls the static SymbolicName2PrinterName through reflection with a null
                    // target. The result is used only when it is a string, so a null or any other
                    // return value leaves the driver name unchanged.
                    if (searcherType?.InvokeMember("SymbolicName2PrinterName",
                                                   BindingFlags.InvokeMethod,
                                                   null,
                                                   null,
                                                   args) is string driverName)
                    {
                        PrinterDriverName = driverName;
                    }
                }
                EthernetSelected = Visibility.Collapsed;
                USBSelected = Visibility.Visible;
            }

            setting = model.ConnectionSettings;
            // Builds the first list of choices from the copied state. SelectedSettingIndex is
            // still 0, so the first entry, which is the current state, is the one selected.
            ConnectSettings();
        }

        /// <summary>
        /// 현재 Connection 설정에 따라 선택 가능한 설정 목록 구성
        /// </summary>
        private void ConnectSettings()
        {
            // Only Registered, ViewOnly and Detached get their own entries here. Every other state
            // shows a single Loading entry until UpdateSelectItem rebuilds the list after an apply.
            switch (setting)
            {
                case PrinterConnectSettingsEnum.Connect:
                    SettingList = new ObservableCollection<StatusItem>()
                    {
                        new StatusItem(PrinterConnectSettingsEnum.Connect, Resources.Registered, new SolidColorBrush(Colors.LimeGreen))
                    };
                    break;
                case PrinterConnectSettingsEnum.ViewOnly:
                    // ViewOnly comes first, so index 0 keeps the current state. Picking index 1
                    // asks ApplyPressed to take the printer over as Registered.
                    SettingList = new ObservableCollection<StatusItem>()
                    {
                        new StatusItem(PrinterConnectSettingsEnum.ViewOnly, Resources.ViewOnly, new SolidColorBrush(Colors.OrangeRed)),
                        new StatusItem(PrinterConnectSettingsEnum.Connect, Resources.Registered, new SolidColorBrush(Colors.LimeGreen))
                    };
                    break;
                case PrinterConnectSettingsEnum.Detached:
                    // Detached comes first, so index 0 keeps the current state. Picking index 1
                    // asks ApplyPressed to register the printer again.
                    SettingList = new ObservableCollection<StatusItem>()
                    {
                        new StatusItem(PrinterConnectSettingsEnum.Detached, Resources.Detached, new SolidColorBrush(Colors.Gray)),
                        new StatusItem(PrinterConnectSettingsEnum.Connect, Resources.Registered, new SolidColorBrush(Colors.LimeGreen))
                    };
                    break;
                default:
                    SettingList = new ObservableCollection<StatusItem>()
                    {
                        new StatusItem(PrinterConnectSettingsEnum.Loading, Resources.Loading, new SolidColorBrush(Colors.Gray))
                    };
                    break;
            }
        }

        /// <summary>
        /// IP 주소를 각 자리 문자열로 나눔
        /// </summary>
        private void IPAddressToStrings(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            SelectedPrinterAddressFirstSegment = bytes[0].ToString();
            SelectedPrinterAddressSecondSegment = bytes[1].ToString();
            SelectedPrinterAddressThirdSegment = bytes[2].ToString();
            SelectedPrinterAddressLastSegment = bytes[3].ToString();
        }

        private string _selectedPrinterName = string.Empty;
        /// <summary>
        /// 선택한 프린터의 이름(일련번호)
        /// </summary>
        public string SelectedPrinterName
        {
            get
            {
                return _selectedPrinterName;
            }
            set
            {
                _selectedPrinterName = value;
                RaisePropertyChanged();
            }
        }

        private string _address = string.Empty;
        /// <summary>
        /// 프린터의 IP 주소
        /// </summary>
        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                if (value != _address)
                {
                    _address = value;
                    RaisePropertyChanged();
                }
            }
        }

        private string _printerDriverName = string.Empty;
        /// <summary>
        /// 프린터 드라이버 이름
        /// </summary>
        public string PrinterDriverName
        {
            get
            {
                return _printerDriverName;
            }
            set
            {
                _printerDriverName = value;
                RaisePropertyChanged();
            }
        }

        private string _selectedPrinterAddress = string.Empty;
        public string SelectedPrinterAddress
        {
            get
            {
                // The getter ignores the stored text and always rebuilds the address from the four
                // segment properties. Empty boxes therefore give text such as "..." that does not
                // parse.
                return $"{SelectedPrinterAddressFirstSegment}.{SelectedPrinterAddressSecondSegment}.{SelectedPrinterAddressThirdSegment}.{SelectedPrinterAddressLastSegment}";
            }
            set
            {
                // The backing field only filters out a repeated set of the same text; the getter
                // never reads it.
                if (value != _selectedPrinterAddress)
                {
                    _selectedPrinterAddress = value;
                    if (IPAddress.TryParse(value, out IPAddress? result))
                    {
                        var segments = result.ToString().Split(".");
                        SelectedPrinterAddressFirstSegment = segments[0];
                        SelectedPrinterAddressSecondSegment = segments[1];
                        SelectedPrinterAddressThirdSegment = segments[2];
                        SelectedPrinterAddressLastSegment = segments[3];
                    }
                    else
                    {
                        // Text that does not parse only disables the controls. The boxes keep
                        // their previous text, so the getter still returns the old address.
                        IsEnableStatusComboBox = false;
                        IsEnableOKButton = false;
                    }
                    RaisePropertyChanged();
                }
            }

        }

        private string _selectedPrinterAddressFirstSegment = string.Empty;
        /// <summary>
        /// 프린터의 IP 앞 자리에서 처음 숫자
        /// </summary>
        public string SelectedPrinterAddressFirstSegment
        {
            get
            {
                return _selectedPrinterAddressFirstSegment;
            }
            set
            {
                _selectedPrinterAddressFirstSegment = value;
                RaisePropertyChanged();
            }
        }

        private string _selectedPrinterAddressSecondSegment = string.Empty;
        /// <summary>
        /// 프린터의 IP 앞 자리에서 두번째 숫자
        /// </summary>
        public string SelectedPrinterAddressSecondSegment
        {
            get
            {
                return _selectedPrinterAddressSecondSegment;
            }
            set
            {
                _selectedPrinterAddressSecondSegment = value;
                RaisePropertyChanged();
            }
        }

        private string _selectedPrinterAddressThirdSegment = string.Empty;
        /// <summary>
        /// 프린터의 IP 앞 자리에서 세번째 숫자
        /// </summary>
        public string SelectedPrinterAddressThirdSegment
        {
            get
            {
                return _selectedPrinterAddressThirdSegment;
            }
            set
            {
                _selectedPrinterAddressThirdSegment = value;
                RaisePropertyChanged();
            }
        }

        private string _selectedPrinterAddressLastSegment = string.Empty;
        /// <summary>
        /// 프린터의 IP 마지막 숫자
        /// </summary>
        public string SelectedPrinterAddressLastSegment
        {
            get
            {
                return _selectedPrinterAddressLastSegment;
            }
            set
            {
                _selectedPrinterAddressLastSegment = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Last address shown for the device. The constructor sets it from the port, and
        /// CheckPrinterAsync overwrites it with the typed boxes.
        /// </summary>
        private string _inputPrinterAddress = string.Empty;
        /// <summary>
        /// 기계에 설정된 프린터의 IP 주소
        /// </summary>
        public string InputPrinterAddress
        {
            get
            {
                return _inputPrinterAddress;
            }
            set
            {
                _inputPrinterAddress = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// ApplyPressed indexes this backing field directly, and UpdateSelectItem refills it in
        /// place through the view's delegates.
        /// </summary>
        private ObservableCollection<StatusItem> _settingList = new ObservableCollection<StatusItem>();
        /// <summary>
        /// 선택된 프린터에서 설정 가능한 Connection 이름과 Connection 설정 상태에 따른 색깔
        /// </summary>
        public ObservableCollection<StatusItem> SettingList
        {
            get
            {
                return _settingList;
            }
            set
            {
                _settingList = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Position in SettingList. ApplyPressed reads the entry at this index to learn which state
        /// the user picked.
        /// </summary>
        private int _selectedSettingIndex;
        /// <summary>
        /// SettingList에서 선택된 곳의 인덱스
        /// </summary>
        public int SelectedSettingIndex
        {
            get
            {
                return _selectedSettingIndex;
            }
            set
            {
                _selectedSettingIndex = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Guards ApplyPressed against a second run when the command fires again while an earlier
        /// apply is still awaiting a request.
        /// </summary>
        private bool _isAppling = false;
        /// <summary>
        /// 적용 작동 함수
        /// </summary>
        private async Task ApplyPressed()
        {
            if (_isAppling)
            {
                return;
            }

            try
            {
                // The flag is set inside the try, so the finally block clears it on every way out.
                _isAppling = true;

                // Taking over a ViewOnly printer needs a Yes in the warning box. It is asked before
                // any address is cleared, so answering No leaves every printer unchanged. The same
                // happens when no message box handler is set, because the null result is not equal
                // to Yes. The finally block still clears the guard, and OKPressed closes the window
                // anyway.
                if (model.ConnectionSettings == PrinterConnectSettingsEnum.ViewOnly &&
                    _settingList[SelectedSettingIndex].PrinterConnectSettings == PrinterConnectSettingsEnum.Connect &&
                    ShowMessageBox?.Invoke(string.Format(Resources.ChangeStatus, SelectedPrinterName),
                                           Resources.ChangeStatusWarningDialog,
                                           MessageBoxButton.YesNo,
                                           MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                // Walks the shared printer list. For each entry it first clears a matching
                // address, then handles the edited printer; it goes on so that later printers
                // holding the address are also cleared.
                foreach (KeyValuePair<string, PrinterModel> pair in DIContainer.PrinterCommanderInstance().PrinterList.ToList())
                {
                    // Compares the port's string form with the address rebuilt from the boxes.
                    // Another printer holding that address gets a port of four zero bytes and,
                    // unless its status is Default, is marked Detached, so the address is taken
                    // from it.
                    if ((pair.Value.GetPort().ToString()?.Equals(SelectedPrinterAddress) ?? false) &&
                        pair.Value.MachineID != model.MachineID)
                    {
                        pair.Value.SetPort(new IPAddress(new byte[4]));

                        if (pair.Value.ConnectionStatus != PrinterConnectStatusEnum.Default)
                        {
                            pair.Value.ConnectionStatus = PrinterConnectStatusEnum.Detached;
                        }
                    }

                    // The edited printer is skipped by the address check above and gets its port
                    // here.
                    if (pair.Value.MachineID == model.MachineID)
                    {
                        try
                        {
                            // Parse throws on text the getter built from invalid boxes. The catch
                            // then gives the printer a port of four zero bytes instead of stopping
                            // the apply. A USB printer has no address boxes and keeps its port.
                            if (pair.Value.GetPort() is IPAddress)
                            {
                                pair.Value.SetPort(IPAddress.Parse(SelectedPrinterAddress));
                            }
                        }
                        catch
                        {
                            pair.Value.SetPort(new IPAddress(new byte[4]));
                        }

                        // The request depends on the printer's current state and, for ViewOnly and
                        // Detached, also on the entry picked in the combo box. Registered and the
                        // remaining states send nothing.
                        switch (pair.Value.ConnectionSettings)
                        {
                            // A Loading printer is always asked to become Registered, whatever
                            // entry is selected.
                            case PrinterConnectSettingsEnum.Loading:
                                await DIContainer.PrinterCommanderInstance()
                                    .RequestChangePrinterConnectSetting(pair.Value,
                                                                        PrinterConnectSettingsEnum.Connect,
                                                                        register: true);
                                break;
                            case PrinterConnectSettingsEnum.ViewOnly:
                                // The takeover was confirmed before the loop. The request is sent
                                // with forced set.
                                if (_settingList[SelectedSettingIndex].PrinterConnectSettings == PrinterConnectSettingsEnum.Connect)
                                {
                                    await DIContainer.PrinterCommanderInstance()
                                        .RequestChangePrinterConnectSetting(pair.Value,
                                                                            PrinterConnectSettingsEnum.Connect,
                                                                            register: true,
                                                                            force: true);
                                }
                                break;
                            case PrinterConnectSettingsEnum.Detached:
                                // A Detached printer is moved to Registered without asking for
                                // confirmation.
                                if (_settingList[SelectedSettingIndex].PrinterConnectSettings == PrinterConnectSettingsEnum.Connect)
                                {
                                    await DIContainer.PrinterCommanderInstance()
                                        .RequestChangePrinterConnectSetting(pair.Value,
                                                                            PrinterConnectSettingsEnum.Connect,
                                                                            register: true);
                                }
                                break;
                            default:
                                break;
                        }
                        // Rebuilds the choices from the state the printer has after the awaited
                        // request. For example, a printer that became Registered now offers only
                        // Registered.
                        UpdateSelectItem(pair.Value.ConnectionSettings);
                        continue;
                    }
                }
            }
            catch
            {
                ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every exit, including the early return and any exception reported
                // above, so a later apply is not blocked.
                _isAppling = false;
            }
        }


        private DelegateCommand _okCommand;
        /// <summary>
        /// Window에서 Ok를 눌렀을 때 실행될 함수
        /// </summary>
        public DelegateCommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    _okCommand = new DelegateCommand(async () => await OKPressed());
                }
                return _okCommand;
            }
        }

        private async Task OKPressed()
        {
            // The window closes only after the apply returns, whatever it did. A declined
            // takeover, a reported error or an apply skipped by the guard still closes it.
            await ApplyPressed();
            CloseWindow?.Invoke();
        }

        private DelegateCommand _cancelCommand;
        /// <summary>
        /// Window에서 Cancel을 눌렀을 때 실행될 함수
        /// </summary>
        public DelegateCommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new DelegateCommand(CancelPressed);
                }
                return _cancelCommand;
            }
        }

        private void CancelPressed()
        {
            CloseWindow?.Invoke();
        }
        private DelegateCommand _checkEtherConnectCommand;
        public DelegateCommand CheckEtherConnectCommand
        {
            get
            {
                if (_checkEtherConnectCommand == null)
                {
                    // CheckPrinterAsync is async void: the search finishes after this command
                    // returns.
                    _checkEtherConnectCommand = new DelegateCommand(() =>
                    {
                        CheckPrinterAsync();
                    });
                }
                return _checkEtherConnectCommand;
            }
        }

        private readonly DelegateCommand<object> _systemCommand;
        public DelegateCommand<object> SystemCommand
        {
            get
            {
                return _systemCommand;
            }
        }

        private void SystemCommandExecute(object x)
        {
            // Acts only on the string "close". Any other string, or a parameter that is not a
            // string, is ignored.
            if (x is string systemCommand && systemCommand.Equals("close"))
            {
                CloseWindow?.Invoke();
            }
        }

        public async void CheckPrinterAsync()
        {
            // Overwrites the shown address with the text of the four boxes before checking it, so
            // the shown address changes even when the check fails.
            InputPrinterAddress = $"{SelectedPrinterAddressFirstSegment}.{SelectedPrinterAddressSecondSegment}.{SelectedPrinterAddressThirdSegment}.{SelectedPrinterAddressLastSegment}";
            IPAddress address;
            try
            {
                // Parse throws for text such as "192.168..10" that comes from an empty box. The
                // catch shows the warning and turns OK off.
                address = IPAddress.Parse(InputPrinterAddress);
            }
            catch
            {
                ShowMessageBox?.Invoke(Resources.InvalidIPAddress,
                                       Resources.EditPrinter,
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Warning);

                _isConnected = false;
                IsEnableOKButton = false;
                return;
            }

            // Asks the DLL manager to find a device at the address. False means nothing answered;
            // OK is turned off, and the combo box keeps its current state.
            var found = await DIContainer.DLLManagerInstance().EVLEBEXSearch(address);
            var machineid = (string?)found["machineid"];
            if ((bool?)found["result"] != true)
            {
                ShowMessageBox?.Invoke(Resources.PrinterNotFoundCheckConnection,
                                       Resources.EditPrinter,
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Warning);

                IsEnableOKButton = false;
                return;
            }

            // A device answered but with a different machine ID, so the address belongs to another
            // printer. OK is turned off and the list is not refreshed.
            if (machineid != model.MachineID)
            {
                ShowMessageBox?.Invoke(Resources.WrongMachine,
                                       Resources.EditPrinter,
                                       MessageBoxButton.OK,
                                       MessageBoxImage.Warning);
                IsEnableOKButton = false;
                return;
            }
            // Only a device with the same machine ID refreshes the list and re-enables both
            // controls. Apart from the constructor, this is the only place in this class that
            // turns OK back on.
            UpdatePrinterModel();

            IsEnableOKButton = true;
            IsEnableStatusComboBox = true;
        }

        private void UpdatePrinterModel()
        {
            // The collection is changed through the view's delegates rather than directly. If
            // those delegates are not set, the list stays as it was and only the change notice is
            // raised.
            ClearAction?.Invoke(_printerList);

            foreach (KeyValuePair<string, PrinterModel> pair in DIContainer.PrinterCommanderInstance().PrinterList)
            {
                // Each entry gets a new PrinterItem, which subscribes to its model's
                // PropertyChanged and so follows later changes to the port and the state.
                AddAction?.Invoke(_printerList, new PrinterItem(pair.Value));
            }
            RaisePropertyChanged(nameof(PrinterList));
        }

        /// <summary>
        /// Shared display data for every state. The PrinterItem constructors index this dictionary,
        /// so a state missing here makes it throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<PrinterConnectSettingsEnum, StatusItem> SettingDatas = new Dictionary<PrinterConnectSettingsEnum, StatusItem>()
        {
            { PrinterConnectSettingsEnum.Connect, new StatusItem(PrinterConnectSettingsEnum.Connect, Resources.Registered, new SolidColorBrush(Colors.LimeGreen)) },
            { PrinterConnectSettingsEnum.ViewOnly, new StatusItem(PrinterConnectSettingsEnum.ViewOnly, Resources.ViewOnly, new SolidColorBrush(Colors.OrangeRed)) },
            { PrinterConnectSettingsEnum.Detached, new StatusItem(PrinterConnectSettingsEnum.Detached, Resources.Detached, new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.DisConnect, new StatusItem(PrinterConnectSettingsEnum.DisConnect, Resources.Unregistered, new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.Unsupported, new StatusItem(PrinterConnectSettingsEnum.Unsupported, Resources.Unsupported, new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.Unknown, new StatusItem(PrinterConnectSettingsEnum.Unknown, Resources.Unknown,  new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.Loading, new StatusItem(PrinterConnectSettingsEnum.Loading, Resources.Loading,  new SolidColorBrush(Colors.Gray)) }
        };

        /// <summary>
        /// Choices offered after an apply, keyed by the printer's state. The first entry is always
        /// the current state, so index 0 means keep it; only ViewOnly and Detached add Registered
        /// as a second choice.
        /// </summary>
        private static readonly Dictionary<PrinterConnectSettingsEnum, List<PrinterConnectSettingsEnum>> SettableConnectionSettings = new Dictionary<PrinterConnectSettingsEnum, List<PrinterConnectSettingsEnum>>()
        {
            { PrinterConnectSettingsEnum.Connect, new List<PrinterConnectSettingsEnum>(){ PrinterConnectSettingsEnum.Connect } },
            { PrinterConnectSettingsEnum.ViewOnly, new List<PrinterConnectSettingsEnum>(){ PrinterConnectSettingsEnum.ViewOnly, PrinterConnectSettingsEnum.Connect } },
            { PrinterConnectSettingsEnum.Detached, new List<PrinterConnectSettingsEnum>(){ PrinterConnectSettingsEnum.Detached, PrinterConnectSettingsEnum.Connect } },
            { PrinterConnectSettingsEnum.DisConnect, new List<PrinterConnectSettingsEnum>(){ PrinterConnectSettingsEnum.DisConnect } },
            { PrinterConnectSettingsEnum.Unsupported, new List<PrinterConnectSettingsEnum>(){ PrinterConnectSettingsEnum.Unsupported } },
            { PrinterConnectSettingsEnum.Unknown, new List<PrinterConnectSettingsEnum>(){ PrinterConnectSettingsEnum.Unknown } },
            { PrinterConnectSettingsEnum.Loading, new List<PrinterConnectSettingsEnum>(){ PrinterConnectSettingsEnum.Loading} }
        };

        /// <summary>
        /// Clears and refills the list through the view's delegates, raises the change, and resets
        /// the selection to index 0, the current state. A state with no key in
        /// SettableConnectionSettings would throw here.
        /// </summary>
        private void UpdateSelectItem(PrinterConnectSettingsEnum connection)
        {
            ClearSettingAction?.Invoke(_settingList);
            foreach (PrinterConnectSettingsEnum settingItem in SettableConnectionSettings[connection])
            {
                AddSettingAction?.Invoke(_settingList, SettingDatas[settingItem]);
            }
            RaisePropertyChanged(nameof(SettingList));
            SelectedSettingIndex = 0;
        }

        /// <summary>
        /// Turned off when SelectedPrinterAddress gets text that does not parse, and back on after
        /// a successful check.
        /// </summary>
        private bool _isEnableStatusComboBox = true;

        public bool IsEnableStatusComboBox
        {
            get
            {
                return _isEnableStatusComboBox;
            }
            set
            {
                _isEnableStatusComboBox = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Starts false, but the constructor sets it to true. After that, UpdateOKButtonEnable and
        /// failed checks turn it off, and only a successful CheckPrinterAsync turns it on.
        /// </summary>
        private bool _isEnableOKButton = false;

        public bool IsEnableOKButton
        {
            get
            {
                return _isEnableOKButton;
            }
            set
            {
                _isEnableOKButton = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Pairs a state with the label and brush the combo box shows. UpdateSelectItem reuses the
        /// same instances from SettingDatas.
        /// </summary>
        public class StatusItem
        {
            public PrinterConnectSettingsEnum PrinterConnectSettings { get; set; }
            public string Name { get; private set; }
            public Brush Color { get; private set; }
            public StatusItem(PrinterConnectSettingsEnum printerConnectSettings, string name, Brush color)
            {
                PrinterConnectSettings = printerConnectSettings;
                Name = name;
                Color = color;
            }
        }


        private bool _isConnected = true;

        /// <summary>
        /// 기계에 설정된 프린터들의 정보를 담고 있는 리스트
        /// </summary>
        private ObservableCollection<PrinterItem> _printerList = new ObservableCollection<PrinterItem>();

        public ObservableCollection<PrinterItem> PrinterList
        {
            get
            {
                return _printerList;
            }
            set
            {
                _printerList = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// 프린터 설정값의 종류
        /// </summary>
        public class PrinterItem : ViewModel
        {
            private PrinterConnectSettingsEnum _connection;

            private string _machineid = string.Empty;
            /// <summary>
            /// 기계에 설정된 프린터의 일련번호
            /// </summary>
            public string MachineID
            {
                get
                {
                    return _machineid;
                }
                set
                {
                    if (value != _machineid)
                    {
                        _machineid = value;
                        RaisePropertyChanged(); 
                    }
                }
            }

            private string _name = string.Empty;
            /// <summary>
            /// 기계에 설정된 프린터의 이름
            /// </summary>
            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (value != _name)
                    {
                        _name = value;
                        RaisePropertyChanged();
                    }
                }
            }

            private string _address = string.Empty;
            /// <summary>
            /// 기계에 설정된 프린터의 IP주소
            /// </summary>
            public string Address
            {
                get
                {
                    return _address;
                }
                set
                {
                    if (value != _address)
                    {
                        _address = value;
                        RaisePropertyChanged();
                    }
                }
            }

            /// <summary>
            /// 기계에 설정된 프린터의 Connection 설정
            /// </summary>
            public PrinterConnectSettingsEnum Connection
            {
                get
                {
                    return _connection;
                }
                set
                {
                    if (value != _connection)
                    {
                        _connection = value;
                        RaisePropertyChanged();
                    }
                }
            }

            private Brush _connectionSettingColor = new SolidColorBrush(Colors.Gray);
            public Brush ConnectionColor
            {
                get
                {
                    return _connectionSettingColor;
                }
                set
                {
                    if (value != _connectionSettingColor)
                    {
                        _connectionSettingColor = value;
                        RaisePropertyChanged();
                    }
                }
            }

            private string _connectionSettingName = string.Empty;
            public string ConnectionName
            {
                get
                {
                    return _connectionSettingName;
                }
                set
                {
                    if (value != _connectionSettingName)
                    {
                        _connectionSettingName = value;
                        RaisePropertyChanged();
                    }
                }
            }

            /// <summary>
            /// Every row starts with the Loading image, and the constructors replace it to match
            /// the row's state.
            /// </summary>
            private BitmapFrame _connectionSettingImage = GetConnectionSettingImage(PrinterConnectSettingsEnum.Loading);
            public BitmapFrame ConnectionSettingImage
            {
                get
                {
                    return _connectionSettingImage;
                }
                set
                {
                    if (value != _connectionSettingImage)
                    {
                        _connectionSettingImage = value;
                        RaisePropertyChanged();
                    }
                }
            }

            /// <summary>
            /// 프린터 아이템 인스턴스 생성자
            /// </summary>
            /// <param name="machineid">기계에 설정된 일련번호</param>
            /// <param name="address">기계에 설정된 IP 주소</param>
            /// <param name="connectionSetting">기계에 설정된 각 프린터의 Connection Setting</param>
            public PrinterItem(string machineid, IPAddress address, PrinterConnectSettingsEnum connectionSetting)
            {
                // Name is set to the machine ID as well, so both properties show the same text.
                MachineID = machineid;
                Name = machineid;
                Address = address.ToString();
                Connection = connectionSetting;
                // The color and label come from SettingDatas, so the state must have an entry
                // there.
                ConnectionColor = SettingDatas[Connection].Color;
                ConnectionName = SettingDatas[Connection].Name;
                ConnectionSettingImage = GetConnectionSettingImage(Connection);
            }

            public PrinterItem(PrinterModel model)
            {
                MachineID = model.MachineID;
                Name = model.MachineID;
                // The port's string form may be null, and it is then shown as an empty address.
                Address = model.GetPort().ToString() ?? string.Empty;
                Connection = model.ConnectionSettings;
                ConnectionColor = SettingDatas[Connection].Color;
                ConnectionName = SettingDatas[Connection].Name;
                ConnectionSettingImage = GetConnectionSettingImage(Connection);

                // Subscribing keeps this row in step with the model after it is built.
                PropertyChangedEventManager.AddHandler(model, Model_PropertyChanged, string.Empty);
            }

            /// <summary>
            /// Reacts only to Port and ConnectionSettings changes raised by a PrinterModel sender.
            /// Other property names and other senders are ignored.
            /// </summary>
            private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                if (sender is PrinterModel model)
                {
                    switch (e.PropertyName)
                    {
                        case nameof(PrinterModel.Port):
                            Address = model.GetPort().ToString() ?? string.Empty;
                            break;
                        case nameof(PrinterModel.ConnectionSettings):
                            // Skips the lookups when the state has not changed. The Connection
                            // setter alone would ignore an equal value, but the name, color and
                            // image would still be recomputed.
                            if (Connection != model.ConnectionSettings)
                            {
                                Connection = model.ConnectionSettings;
                                ConnectionName = SettingDatas[Connection].Name;
                                ConnectionColor = SettingDatas[Connection].Color;
                                ConnectionSettingImage = GetConnectionSettingImage(Connection);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            /// <summary>
            /// Connection 설정에 맞는 이미지 생성
            /// </summary>
            /// <param name="connectionSetting">ConnectionSetting</param>
            /// <returns>Connection 설정 이미지</returns>
            private static BitmapFrame GetConnectionSettingImage(PrinterConnectSettingsEnum connectionSetting)
            {
                // Each call saves the chosen resource bitmap as PNG into memory and decodes it as
                // a WPF frame. The method is static because the _connectionSettingImage field
                // initializer calls it.
                MemoryStream memoryStream = new MemoryStream();
                switch (connectionSetting)
                {
                    case PrinterConnectSettingsEnum.Connect:
                        Resources.registered_image.Save(memoryStream, ImageFormat.Png);
                        break;
                    case PrinterConnectSettingsEnum.ViewOnly:
                        Resources.viewonly_image.Save(memoryStream, ImageFormat.Png);
                        break;
                    case PrinterConnectSettingsEnum.Loading:
                        Resources.loading_image.Save(memoryStream, ImageFormat.Png);
                        break;
                    // Every state other than Registered, ViewOnly and Loading, for example
                    // Detached or Unsupported, gets the unknown image.
                    default:
                        Resources.unknown_image.Save(memoryStream, ImageFormat.Png);
                        break;
                }
                return BitmapFrame.Create(memoryStream);
            }
        }

        /// <summary>
        /// 이더넷 연결 방식 선택시, 가려지는 텍스트 박스 및 버튼 visibility
        /// </summary>
        private Visibility _ethernetSelected;

        /// <summary>
        /// The constructor always sets this opposite to USBSelected: Visible for a port that is an
        /// IPAddress and Collapsed otherwise.
        /// </summary>
        public Visibility EthernetSelected
        {
            get
            {
                return _ethernetSelected;
            }
            set
            {
                _ethernetSelected = value;
                RaisePropertyChanged();
            }
        }


        /// <summary>
        /// USB 연결 방식 선택시, 가려지는 프린터 드라이버 이름 텍스트 박스 visibility
        /// </summary>
        private Visibility _uSBSelected;

        public Visibility USBSelected
        {
            get
            {
                return _uSBSelected;
            }
            set
            {
                _uSBSelected = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Called with a segment key and the box's new text. The key must be one of the four names
        /// below; anything else returns without changing anything.
        /// </summary>
        public void UpdateOKButtonEnable(string segment, string afterNum)
        {
            string beforeNum = string.Empty;
            switch (segment)
            {
                case "FirstSegment":
                    beforeNum = SelectedPrinterAddressFirstSegment;
                    break;
                case "SecondSegment":
                    beforeNum = SelectedPrinterAddressSecondSegment;
                    break;
                case "ThirdSegment":
                    beforeNum = SelectedPrinterAddressThirdSegment;
                    break;
                case "LastSegment":
                    beforeNum = SelectedPrinterAddressLastSegment;
                    break;
                default:
                    return;
            }
            // Only turns OK off when the text really changed and never turns it on. For example,
            // the last box going from "10" to "11" disables OK until CheckPrinterAsync succeeds
            // again.
            if (afterNum != beforeNum)
            {
                IsEnableOKButton = false;
            }
        }
    }
}
