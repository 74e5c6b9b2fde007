/*
 * Drives a printer registration dialog in three modes: automatic discovery, a typed network
 * address, or a USB driver. Each search fills CandidatePrinterList only with printers whose
 * machine id is not yet a key of the printer commander's PrinterList. RegisterPrinterAsync then
 * registers the checked candidates, requests that they go online and closes the dialog. The steps
 * share view-model state: IPAddress is the typed address and is overwritten per printer in
 * automatic mode, and SelectedSymbolicName from the USB search is the port used by USB
 * registration. Setting SelectedDriverIndex starts a USB search, and an mDNS search continues only
 * while processingMdnsSearch is non-null, which Close and Back clear.
 */
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Reflection;
using static BrivaVo.ConnectHub3.Core.Dlls.DLLManager;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Registered Printer Viewmodel.
    /// </summary>
    public partial class VmRegisterPrinterView : ViewModel
    {
        /// <summary>
        /// Close window function.
        /// </summary>
        private readonly System.Action _close;

        /// <summary>
        /// Display alert.
        /// </summary>
        private readonly System.Action<string, string, string> _displayAlert;

        /// <summary>
        /// Override when stop the search for mDNS.
        /// </summary>
        public Task? processingMdnsSearch = null;

        /// <summary>
        /// Override when stop the driver list.
        /// </summary>
        public Task? processingGetUSBDrivers = null;

        /// <summary>
        /// Auto radio button.
        /// </summary>
        [ObservableProperty]
        bool _autoRadioBtn = false;

        /// <summary>
        /// Network radio button.
        /// </summary>
        [ObservableProperty]
        private bool _networkRadioBtn = false;

        /// <summary>
        /// USB radio button.
        /// </summary>
        [ObservableProperty]
        bool _uSBRadioBtn = false;

        /// <summary>
        /// IP input.
        /// </summary>
        [ObservableProperty]
        IPAddress _iPAddress = new(new byte[] { 0, 0, 0, 0 });

        /// <summary>
        /// Candidate printer list.
        /// </summary>
        [ObservableProperty]
        ObservableCollection<CandidatePrinter> _candidatePrinterList = [];

        /// <summary>
        /// USB Printer Driver Name.
        /// </summary>
        [ObservableProperty]
        private string _printerDriverName = string.Empty;

        /// <summary>
        /// Driver list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DriverName> _uSBDriverList = [];

        /// <summary>
        /// Selected list number.
        /// </summary>
        private int _selectedDriverIndex = -1;

        /// <summary>
        /// Selected Symbolic Name.
        /// </summary>
        [ObservableProperty]
        private string _selectedSymbolicName = string.Empty;

        /// <summary>
        /// Register printer button visible.
        /// </summary>
        [ObservableProperty]
        private bool _isVisibleRegisterButton = true;

        /// <summary>
        /// Register printer button enable.
        /// </summary>
        [ObservableProperty]
        private bool _isEnableRegisterButton = true;

        /// <summary>
        /// Back button visible.
        /// </summary>
        [ObservableProperty]
        private bool _isVisibleBackButton = true;

        /// <summary>
        /// Back button enable.
        /// </summary>
        [ObservableProperty]
        private bool _isEnableBackButton = true;

        /// <summary>
        /// Back button color.
        /// </summary>
        [ObservableProperty]
        private object _backButtonColor = Colors.Transparent;

        /// <summary>
        /// Search button color.
        /// </summary>
        [ObservableProperty]
        private object _searchButtonColor = Colors.Transparent;

        /// <summary>
        /// Link color.
        /// </summary>
        [ObservableProperty]
        private object _downloadDriverLinkColor = Colors.Transparent;

        /// <summary>
        /// Register printer button color.
        /// </summary>
        [ObservableProperty]
        private object _registerButtonColor = Colors.Transparent;

        /// <summary>
        /// Cancel button color.
        /// </summary>
        [ObservableProperty]
        private object _cancelButtonColor = Colors.Transparent;

        /// <summary>
        /// Visible processing icon.
        /// </summary>
        [ObservableProperty]
        private bool _isVisibleProcessingIcon = false;

        /// <summary>
        /// Text size LL.
        /// </summary>
        [ObservableProperty]
        private double _textSizeLL = 30d;

        /// <summary>
        /// Text size L.
        /// </summary>
        [ObservableProperty]
        private double _textSizeL = 25d;

        /// <summary>
        /// Text size M.
        /// </summary>
        [ObservableProperty]
        private double _textSizeM = 20d;

        /// <summary>
        /// Text size S.
        /// </summary>
        [ObservableProperty]
        private double _textSizeS = 15d;

        /// <summary>
        /// Text size SS.
        /// </summary>
        [ObservableProperty]
        private double _textSizeSS = 10d;

        /// <summary>
        /// SpaceLLL.
        /// </summary>
        [ObservableProperty]
        private double _spaceLLL = 60d;

        /// <summary>
        /// SpaceLL.
        /// </summary>
        [ObservableProperty]
        private double _spaceLL = 50d;

        /// <summary>
        /// SpaceL.
        /// </summary>
        [ObservableProperty]
        private double _spaceL = 40d;

        /// <summary>
        /// SpaceM.
        /// </summary>
        [ObservableProperty]
        private double _spaceM = 30d;

        /// <summary>
        /// SpaceS.
        /// </summary>
        [ObservableProperty]
        private double _spaceS = 20d;

        /// <summary>
        /// SpaceSS.
        /// </summary>
        [ObservableProperty]
        private double _spaceSS = 10d;

        /// <summary>
        /// SpaceSSS.
        /// </summary>
        [ObservableProperty]
        private double _spaceSSS = 5d;

        /// <summary>
        /// view area.
        /// </summary>
        [ObservableProperty]
        private double _viewArea = 500d;

        /// <summary>
        /// radioButton scale.
        /// </summary>
        [ObservableProperty]
        private double _radioButtonScale = 1;

        /// <summary>
        /// backButton Height.
        /// </summary>
        [ObservableProperty]
        private double _backButtonHeight = 25d;

        /// <summary>
        /// backButton Width.
        /// </summary>
        [ObservableProperty]
        private double _backButtonWidth = 25d;

        /// <summary>
        /// margin1.
        /// </summary>
        [ObservableProperty]
        private Microsoft.Maui.Thickness _margin1 = new(0, 0, 20, 0);

        /// <summary>
        /// margin2.
        /// </summary>
        [ObservableProperty]
        private Microsoft.Maui.Thickness _margin2 = new(10, 0);

        /// <summary>
        /// margin3.
        /// </summary>
        [ObservableProperty]
        private Microsoft.Maui.Thickness _margin3 = new(0, 0, 0, 0);

        /// <summary>
        /// margin4.
        /// </summary>
        [ObservableProperty]
        private Microsoft.Maui.Thickness _margin4 = new(0, 10, 0, 0);

        /// <summary>
        /// buttonHeight.
        /// </summary>
        [ObservableProperty]
        private double _buttonHeight = 30d;

        /// <summary>
        /// buttonWidth.
        /// </summary>
        [ObservableProperty]
        private double _buttonWidth = 100d;

        /// <summary>
        /// buttonCornerRadius.
        /// </summary>
        [ObservableProperty]
        private double _buttonCornerRadius = 10d;

        /// <summary>
        /// Scaling the CheckBox.
        /// </summary>
        [ObservableProperty]
        private double _checkBoxScale = 1d;

        /// <summary>
        /// LineSpacing.
        /// </summary>
        [ObservableProperty]
        private double _lineSpacing = -5.6;

        /// <summary>
        /// LineSpacing2.
        /// </summary>
        [ObservableProperty]
        private double _lineSpacing2 = -10;

        /// <summary>
        /// ControlSpacing.
        /// </summary>
        [ObservableProperty]
        private double _controlSpacing = -2.8;

        /// <summary>
        /// Show driver download.
        /// </summary>
        public Action ShowDriverDownload { get; set; } = null!;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="close">Window close action.</param>
        /// <param name="displayAlert">Displays an AlertView operated by the calling page.</param>
        public VmRegisterPrinterView(Action close, Action<string, string, string> displayAlert)
        {
            // Both callbacks come from the hosting page: _close ends the dialog after registration
            // or on Close, and _displayAlert is always called as (title, message, button) with an
            // empty title and "OK".
            this._close = close;
            this._displayAlert = displayAlert;
            // The register and back buttons start hidden and registration disabled; only a search
            // that finds a candidate shows and enables the register button.
            IsVisibleRegisterButton = false;
            IsVisibleProcessingIcon = false;
            IsEnableRegisterButton = false;
            // RegisterButtonColor is typed object, so the binding receives this hex string while
            // the other button colors hold Color values.
            RegisterButtonColor = "#4472C4";
            IsVisibleBackButton = false;
            CancelButtonColor = Colors.Gray;
            // Sizes are derived once here from the main display's density; UpdateContentsSize must
            // be called again if the density changes later.
            UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        }

        /// <summary>
        /// Update the display size of content.
        /// </summary>
        /// <param name="density">DeviceDisplay.MainDisplayInfo.Density.</param>
        public void UpdateContentsSize(double density)
        {
            // Every size is its base value divided by density, so at density 2 TextSizeLL becomes
            // 15, ButtonWidth 50 and ViewArea 250; a density of 0 gives infinite sizes by double
            // division.
            TextSizeLL = 30 / density;
            TextSizeL = 25 / density;
            TextSizeM = 20 / density;
            TextSizeS = 15 / density;
            TextSizeSS = 10 / density;
            SpaceLLL = 60 / density;
            SpaceLL = 50 / density;
            SpaceL = 40 / density;
            SpaceM = 30 / density;
            SpaceS = 20 / density;
            SpaceSS = 10 / density;
            SpaceSSS = 5 / density;
            ViewArea = 500 / density;
            RadioButtonScale = 1 / density;
            BackButtonHeight = 25 / density;
            BackButtonWidth = 25 / density;
            // Margin1 and Margin2 read the already scaled SpaceS and SpaceSS, so they must stay
            // after those assignments; at density 2 Margin1 is (0, 0, 10, 0) and Margin2 is (5,
            // 0).
            Margin1 = new(0, 0, SpaceS, 0);
            Margin2 = new(SpaceSS, 0);
            ButtonHeight = 30 / density;
            ButtonWidth = 100 / density;
            ButtonCornerRadius = 10 / density;
            CheckBoxScale = 1 / density;

            // Negative offsets are multiplied by density instead of divided: at density 2, Margin3
            // is (-50, -3, 0, 0), Margin4 is (-2, -2, 0, 0) and LineSpacing is -11.2. At exactly
            // density 1 all spacings become 0, which overrides the field initializers, and Margin4
            // keeps a 10-unit top margin.
            if (density != 1)
            {
                Margin3 = new(-25 * density, (-1.5) * density, 0, 0);
                Margin4 = new(-1 * density, (-1) * density, 0, 0);
                LineSpacing = -5.6 * density;
                LineSpacing2 = -10 * density;
                ControlSpacing = -2.8 * density;
            }
            else
            {
                Margin3 = new(0, 0, 0, 0);
                Margin4 = new(0, 10, 0, 0);
                LineSpacing = 0;
                LineSpacing2 = 0;
                ControlSpacing = 0;
            }
        }

        /// <summary>
        /// Search printers by mDNS.
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        public async Task SearchPrinterByMDNS()
        {
            //前回の検索結果を消しておく
            CandidatePrinterList.Clear();
            // Registration is hidden and disabled and the processing icon shown for the whole
            // discovery, so a stale list cannot be registered while it runs.
            IsEnableRegisterButton = false;
            IsVisibleRegisterButton = false;
            IsVisibleProcessingIcon = true;

            // Devices are gathered in a local list and published to CandidatePrinterList once
            // after the loop, so the bound list changes in one step rather than per device.
            var result = await DIContainer.DLLManagerInstance().EVLEBEXSearchBymDNS();
            List<CandidatePrinter> candidatePrintersList = new();
            foreach (JToken item in result)
            {
                // processingMdnsSearch works as a stop flag checked per device: if it is null when
                // a device is reached, the icon is hidden and the method returns, leaving the list
                // empty and registration hidden. A caller must therefore set it to a non-null task
                // before results arrive, and Close or Back clearing it stops the search.
                if (this.processingMdnsSearch == null)
                {
                    this.IsVisibleProcessingIcon = false;
                    return;
                }
                // Tokens that are not JSON objects are skipped without an alert.
                JObject? printerInfo = item as JObject;
                if (printerInfo == null)
                {
                    continue;
                }

                // A device counts only when its result field parses as the boolean true; a missing
                // field, non-boolean text or false drops it silently.
                if (printerInfo.TryGetValue("result", out var resultObj) == true && bool.TryParse(resultObj.ToString(), out var getPrinterResult) == true && getPrinterResult == true)
                {
                    // All eight fields must exist and be non-null; a device lacking any of them is
                    // dropped without an alert.
                    if (printerInfo.TryGetValue("machineid", out var machineid) == true && machineid != null
                        && printerInfo.TryGetValue("version", out var version) == true && version != null
                        && printerInfo.TryGetValue("dllname", out var dllname) == true && dllname != null
                        && printerInfo.TryGetValue("ipaddress", out var ipaddress) == true && ipaddress != null
                        && printerInfo.TryGetValue("istls", out var istls) == true && istls != null
                        && printerInfo.TryGetValue("issuer", out var issuer) == true && issuer != null
                        && printerInfo.TryGetValue("subject", out var subject) == true && subject != null
                        && printerInfo.TryGetValue("certhash", out var certhash) == true && certhash != null)
                    {
                        var mName = machineid.ToString();
                        var mVersion = version.ToString();
                        var mdllname = dllname.ToString();
                        // An unparsable address leaves mIPaddress null, which becomes an all-zero
                        // address when the candidate is built, and unparsable istls text reads as
                        // false.
                        IPAddress.TryParse(ipaddress.ToString(), out var mIPaddress);
                        bool.TryParse(istls.ToString(), out bool mIsTLS);
                        var issu = issuer.ToString();
                        var subj = subject.ToString();
                        var hash = certhash.ToString();

                        //登録済みの機種の場合はリストに表示しない
                        if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(mName) != true)
                        {
                            // The candidate keeps the device's own discovered address; in
                            // automatic mode RegisterPrinterAsync registers each printer at this
                            // address.
                            candidatePrintersList.Add(new CandidatePrinter(mName, mVersion, mdllname, mIPaddress ?? new(new byte[4]), mIsTLS, issu, subj, hash));
                        }
                    }
                }
            }

            //重複する機種を除く
            this.CandidatePrinterList = candidatePrintersList.DistinctBy(printer => printer.Machineid).OrderBy(printer => printer.Machineid).ToObservableCollection();

            //ここでNullが入っていないとstateの表示が上手くいかないので下記のコードを追加。
            this.processingMdnsSearch = null;

            //Backボタンを戻す
            IsEnableBackButton = true;

            // The count is taken after DistinctBy kept the first report per machine id and OrderBy
            // sorted by it, so reports B, A, B give A then B with the first B's fields. With none
            // left, PrinterNotFound is shown and registration stays hidden and disabled.
            if (this.CandidatePrinterList.Count == 0)
            {
                this.IsVisibleProcessingIcon = false;
                _displayAlert.Invoke(string.Empty, Properties.Resources.PrinterNotFound, "OK");
                return;
            }
            // Only a non-empty result enables and shows the register button.
            IsEnableRegisterButton = true;
            IsVisibleRegisterButton = true;
            IsVisibleProcessingIcon = false;
        }

        /// <summary>
        /// Search printers by IP.
        /// </summary>
        [RelayCommand]
        public async Task SearchPrinterByIP()
        {
            // Unlike the mDNS search, this one never shows the processing icon and never checks
            // processingMdnsSearch, so Close and Back cannot stop it.
            CandidatePrinterList.Clear();
            IsEnableRegisterButton = false;
            IsVisibleRegisterButton = false;
            IsVisibleProcessingIcon = false;
            // Only the single address held in the IPAddress property is queried. The reply object
            // goes through the same result check and the same eight required fields as each mDNS
            // device.
            var result = await DIContainer.DLLManagerInstance().EVLEBEXSearch(IPAddress);
            // There are three alert outcomes. A result that is not true gives
            // PrinterNotFoundCheckConnection, a missing field gives PrinterInfoErrorMsg, and an
            // already registered machine id gives a registered or unsupported message; in each
            // case the list stays empty.
            if (result.TryGetValue("result", out var resultObj) == true && bool.TryParse(resultObj.ToString(), out var getPrinterResult) == true && getPrinterResult == true)
            {
                if (result.TryGetValue("machineid", out var machineid) == true && machineid != null
                    && result.TryGetValue("version", out var version) == true && version != null
                    && result.TryGetValue("dllname", out var dllname) == true && dllname != null
                    && result.TryGetValue("ipaddress", out var ipaddress) == true && ipaddress != null
                    && result.TryGetValue("istls", out var istls) == true && istls != null
                    && result.TryGetValue("issuer", out var issuer) == true && issuer != null
                    && result.TryGetValue("subject", out var subject) == true && subject != null
                    && result.TryGetValue("certhash", out var certhash) == true && certhash != null)
                {
                    var mName = machineid.ToString();
                    var mVersion = version.ToString();
                    var mdllname = dllname.ToString();
                    IPAddress.TryParse(ipaddress.ToString(), out var mIPaddress);
                    bool.TryParse(istls.ToString(), out bool mIsTLS);
                    var issu = issuer.ToString();
                    var subj = subject.ToString();
                    var hash = certhash.ToString();

                    //登録済みの機種の場合はリストに表示しない
                    if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(mName) == true)
                    {
                        if (DIContainer.PrinterCommanderInstance().PrinterList.TryGetValue(mName, out var printer) == false)
                        {
                            _displayAlert.Invoke(string.Empty, Properties.Resources.RegisteredPrinterMsg, "OK");
                            return;
                        }
                        // A registered printer whose connection setting is Unsupported gets its
                        // machine id prefixed to the unsupported message; any other registered
                        // printer gets the plain registered message, and no candidate is added.
                        if (printer.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
                        {
                            _displayAlert.Invoke(string.Empty, $"{mName}: {Properties.Resources.UnsupportedMsg}", "OK");
                        }
                        else
                        {
                            _displayAlert.Invoke(string.Empty, Properties.Resources.RegisteredPrinterMsg, "OK");
                        }
                        return;
                    }
                    else
                    {
                        // An unregistered printer becomes the only candidate, and the register
                        // button is shown and enabled so it can be checked and registered.
                        CandidatePrinterList.Add(new CandidatePrinter(mName, mVersion, mdllname, mIPaddress ?? new(new byte[4]), mIsTLS, issu, subj, hash));
                        IsEnableRegisterButton = true;
                        IsVisibleRegisterButton = true;
                        IsVisibleProcessingIcon = false;
                        return;
                    }
                }
                else
                {
                    _displayAlert.Invoke(string.Empty, Properties.Resources.PrinterInfoErrorMsg, "OK");
                    return;
                }
            }
            else
            {
                _displayAlert.Invoke(string.Empty, Properties.Resources.PrinterNotFoundCheckConnection, "OK");
                return;
            }
        }

        /// <summary>
        /// Search printers by USB.
        /// </summary>
        public async void SearchPrinterByUSB()
        {
            // The SelectedDriverIndex setter calls this without awaiting it; because it is async
            // void, exceptions raised after its first await go to the synchronization context
            // rather than back to the setter.
            DLLManager dLLManagerInstance = DIContainer.DLLManagerInstance();

            CandidatePrinterList.Clear();
            IsEnableRegisterButton = false;
            IsVisibleRegisterButton = false;
            IsVisibleProcessingIcon = false;

            // An index outside USBDriverList, such as the -1 start value or an index past a
            // shortened list, ends the search silently after the list and register button have
            // already been reset.
            if (SelectedDriverIndex < 0 || SelectedDriverIndex > USBDriverList.Count - 1)
            {
                return;
            }

            // The search key is the driver name at the selected index; PrinterDriverName records
            // that name once the search returns.
            var result = await dLLManagerInstance.USBSearchPrinterByDriverName(USBDriverList[SelectedDriverIndex].Name);
            this.PrinterDriverName = USBDriverList[SelectedDriverIndex].Name;
            if (result.result == true)
            {
                // machineid, version, dllname and symbolicname must all be non-null; otherwise
                // PrinterInfoErrorMsg is shown and nothing is listed.
                if (result.machineid != null
                    && result.version != null
                    && result.dllname != null
                    && result.symbolicname != null)
                {
                    var mName = result.machineid ?? string.Empty;
                    var mVersion = result.version ?? string.Empty;
                    var mDllname = result.dllname ?? string.Empty;
                    // The symbolic name is stored on the view model, not the candidate, and is set
                    // even when the printer then proves to be registered. RegisterPrinterAsync
                    // uses it as the port for every checked printer in USB mode.
                    SelectedSymbolicName = result.symbolicname ?? string.Empty;

                    //登録済みの機種の場合はリストに表示しない
                    if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(mName) == true)
                    {
                        if (DIContainer.PrinterCommanderInstance().PrinterList.TryGetValue(mName, out var printer) == false)
                        {
                            _displayAlert.Invoke(string.Empty, Properties.Resources.RegisteredPrinterMsg, "OK");
                            return;
                        }
                        // Registered printers get the same handling as in the IP search: the
                        // unsupported message for an Unsupported setting, otherwise the
                        // registered message.
                        if (printer.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
                        {
                            _displayAlert.Invoke(string.Empty, $"{mName}: {Properties.Resources.UnsupportedMsg}", "OK");
                        }
                        else
                        {
                            _displayAlert.Invoke(string.Empty, Properties.Resources.RegisteredPrinterMsg, "OK");
                        }
                        return;
                    }
                    else
                    {
                        // USB candidates carry an all-zero address and the default TLS and
                        // certificate values; their port comes from SelectedSymbolicName at
                        // registration instead.
                        CandidatePrinterList.Add(new CandidatePrinter(mName, mVersion, mDllname, new(new byte[4])));
                        IsEnableRegisterButton = true;
                        IsVisibleRegisterButton = true;
                        IsVisibleProcessingIcon = false;
                        return;
                    }
                }
                else
                {
                    _displayAlert.Invoke(string.Empty, Properties.Resources.PrinterInfoErrorMsg, "OK");
                    return;
                }
            }
            else
            {
                _displayAlert.Invoke(string.Empty, Properties.Resources.PrinterNotFoundCheckConnection, "OK");
                return;
            }
        }

        /// <summary>
        /// Get USB driver list.
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        public Task GetUSBDriverList()
        {
            // On Mac Catalyst the method returns at once and USBDriverList keeps whatever it
            // already holds.
            if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
            {
                return Task.CompletedTask;
            }

            // The driver list comes from a static, parameterless GetDriverList method on a type in
            // a separately loaded assembly, found by reflection; the null target and empty
            // argument array in InvokeMember make it a static call.
            var dllAssembly = DIContainer.DLLManagerInstance().GetDllAssembly("USBPrinterSearch.dll");
            ObservableCollection<DriverName> driverNameList = new();

            var targetType = dllAssembly?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher");
            var returnValue = targetType?.InvokeMember("GetDriverList", BindingFlags.InvokeMethod, null, null, Array.Empty<object>());
            // A missing assembly, a missing type and a null return all end here. Because the
            // method is not async, the exception is thrown directly to the caller rather than
            // stored in the returned task.
            if (returnValue == null)
            {
                throw new InvalidOperationException();
            }

            // A return value of any type other than List<string> is ignored, leaving
            // driverNameList empty, so the bound list is replaced by an empty collection.
            if (returnValue is List<string> driverList)
            {
                foreach (var driverName in driverList)
                {
                    driverNameList.Add(new(driverName));
                }
            }

            // The whole collection is replaced rather than edited, so the generated property
            // raises a single change notification; SelectedDriverIndex is not reset and may now
            // point past the new list.
            USBDriverList = driverNameList;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Register printer.
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        [RelayCommand]
        public async Task RegisterPrinterAsync()
        {
            //選択肢機を登録
            IsVisibleRegisterButton = false;
            // Every candidate row is disabled while registration runs so checks cannot change
            // midway; rows are re-enabled only when nothing was checked.
            IsVisibleProcessingIcon = true;
            foreach (var candidatePrinter in CandidatePrinterList)
            {
                candidatePrinter.IsEnable = false;
            }
            try
            {
                // The checked printers are copied into their own list because successful
                // registrations remove entries from CandidatePrinterList, and removing from a
                // collection while enumerating it would throw.
                List<CandidatePrinter> checkedPrinters = new();
                checkedPrinters.AddRange(CandidatePrinterList.Where(printer => printer.IsCheck));
                if (checkedPrinters.Count == 0)
                {
                    // With nothing checked the dialog stays open: the button and rows are restored
                    // and the method returns before the close at the end.
                    _displayAlert.Invoke(string.Empty, Properties.Resources.PrinterUnselectMsg, "OK");
                    IsVisibleRegisterButton = true;
                    IsVisibleProcessingIcon = false;
                    foreach (var candidatePrinter in CandidatePrinterList)
                    {
                        candidatePrinter.IsEnable = true;
                    }
                    return;
                }
                // Failures are collected and shown together in one alert after the loop, so one
                // failing printer does not stop the others from being registered.
                List<string> alertText = new();
                foreach (var checkedPrinter in checkedPrinters)
                {
                    // The digit after the machine id marks which check failed. 1 is a missing id
                    // or version, 2 a failed network registration, 3 a missing USB symbolic name
                    // and 4 a failed USB registration; for example, an empty version on id X
                    // yields "X1: " followed by the failure message.
                    if (string.IsNullOrEmpty(checkedPrinter.Machineid) || string.IsNullOrEmpty(checkedPrinter.Version))
                    {
                        alertText.Add(checkedPrinter.Machineid + "1: " + Properties.Resources.FailedPrinterRegistrationMsg);
                        continue;
                    }

                    // Automatic and network modes register by address; if no mode radio button is
                    // set, the printer is skipped with no message.
                    if (NetworkRadioBtn || AutoRadioBtn)
                    {
                        //選択された機種の台数がわかっていないので既存のものは除く。
                        if (AutoRadioBtn)
                        {
                            // In automatic mode the shared IPAddress property is overwritten with
                            // each candidate's discovered address, so afterwards it holds the last
                            // one. In network mode the typed address is used for every checked
                            // printer.
                            IPAddress = checkedPrinter.IPaddress;
                        }

                        //割り当てるIPは何処かで使っている場合は空けておく
                        foreach (var printerModel_ in DIContainer.PrinterCommanderInstance().PrinterList)
                        {
                            // Any other registered printer already using the target address has
                            // its port cleared and is marked offline unless its status is
                            // NotConnected. This keeps each address on one registered printer,
                            // and the printer being handled is never touched by this loop.
                            if (object.Equals(printerModel_.Value.GetPort(), IPAddress) && (printerModel_.Key != checkedPrinter.Machineid))
                            {
                                printerModel_.Value.SetPort(new IPAddress(new byte[4]));
                                if (printerModel_.Value.ConnectionStatus != PrinterConnectStatusEnum.NotConnected)
                                {
                                    printerModel_.Value.ConnectionStatus = PrinterConnectStatusEnum.Offline;
                                }
                            }
                        }

                        //対象の機種が既に登録済みか確認
                        if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(checkedPrinter.Machineid))
                        {
                            // An already registered machine id is not registered again; only a
                            // changed address is written. The online request is made only when
                            // SetPort succeeds and the status is not NotConnected, and the
                            // printer stays in the candidate list.
                            PrinterModel registeredPrinter = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];

                            //IPが異なる場合は機種情報を更新する
                            if (object.Equals(registeredPrinter.GetPort(), IPAddress) == false)
                            {
                                if (registeredPrinter.SetPort(IPAddress))
                                {
                                    if (registeredPrinter.ConnectionStatus != PrinterConnectStatusEnum.NotConnected)
                                    {
                                        await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(registeredPrinter, PrinterConnectSettingsEnum.Connect, true, false);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //登録処理
                            if (await DIContainer.PrinterCommanderInstance().RegisterPrinter(checkedPrinter.Machineid, checkedPrinter.Version, IPAddress, checkedPrinter.Dllname, checkedPrinter.CertHash) == true)
                            {
                                //登録出来た機種は、見つかった機種のリストから削除。
                                CandidatePrinterList.Remove(checkedPrinter);
                                //オンラインにしておく
                                PrinterModel printerModel = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];
                                // A newly registered printer is removed from the candidate list
                                // and read back from PrinterList. An Unsupported setting adds the
                                // unsupported note, but the online request below is still made.
                                if (printerModel.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
                                {
                                    alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.UnsupportedMsg);
                                }
                                await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printerModel, PrinterConnectSettingsEnum.Connect, true, false);
                            }
                            else
                            {
                                alertText.Add(checkedPrinter.Machineid + "2: " + Properties.Resources.FailedPrinterRegistrationMsg);
                            }
                        }
                    }
                    else if (USBRadioBtn)
                    {
                        // USB registration needs the symbolic name saved by the last USB search;
                        // without it every checked printer fails with code 3.
                        if (string.IsNullOrEmpty(SelectedSymbolicName))
                        {
                            alertText.Add(checkedPrinter.Machineid + "3: " + Properties.Resources.FailedPrinterRegistrationMsg);
                            continue;
                        }

                        foreach (var printerModel_ in DIContainer.PrinterCommanderInstance().PrinterList)
                        {
                            // Another registered printer holding this port is released the same
                            // way as on the network path. The comparison is against the symbolic
                            // name string, and the port is cleared to an empty string.
                            if (object.Equals(printerModel_.Value.GetPort(), SelectedSymbolicName) && (printerModel_.Key != checkedPrinter.Machineid))
                            {
                                printerModel_.Value.SetPort(string.Empty);
                                if (printerModel_.Value.ConnectionStatus != PrinterConnectStatusEnum.NotConnected)
                                {
                                    printerModel_.Value.ConnectionStatus = PrinterConnectStatusEnum.Offline;
                                }
                            }
                        }

                        //登録処理
                        if (await DIContainer.PrinterCommanderInstance().RegisterPrinter(checkedPrinter.Machineid, checkedPrinter.Version, SelectedSymbolicName, checkedPrinter.Dllname, "") == true)
                        {
                            //登録出来た機種は、見つかった機種のリストから削除
                            CandidatePrinterList.Remove(checkedPrinter);
                            //オンラインにしておく
                            PrinterModel printerModel = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];
                            // USB registration passes an empty certificate hash; otherwise it
                            // mirrors the network path, including the online request even when the
                            // setting is Unsupported.
                            if (printerModel.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
                            {
                                alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.UnsupportedMsg);
                            }
                            await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printerModel, PrinterConnectSettingsEnum.Connect, true, false);
                        }
                        else
                        {
                            alertText.Add(checkedPrinter.Machineid + "4: " + Properties.Resources.FailedPrinterRegistrationMsg);
                        }
                    }
                }

                // Messages are joined with CRLF so each failure appears on its own line of a
                // single alert.
                if (0 < alertText.Count)
                {
                    _displayAlert.Invoke(string.Empty, string.Join("\r\n", alertText), "OK");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, registration or online requests skips the
                // remaining printers and the collected failure messages. The user sees one
                // resource message, and the exception text is logged at Info level.
                _displayAlert.Invoke(string.Empty, Properties.Resources.MemoryLeakMsg ?? string.Empty, "OK");
                Log.logger.Info("RegisterPrinterError: " + ex.Message);
            }
            // Whether registration succeeded, partly failed or threw, the dialog closes here; only
            // the nothing-checked case returns earlier.
            IsVisibleRegisterButton = false;
            IsVisibleProcessingIcon = false;
            _close.Invoke();
        }

        /// <summary>
        /// Display driver download.
        /// </summary>
        [RelayCommand]
        public void DownloadDriverList()
        {
            // ShowDriverDownload must be assigned by the host; the null-conditional call does
            // nothing while it is unset.
            this.ShowDriverDownload?.Invoke();
        }

        /// <summary>
        /// Close this page.
        /// </summary>
        [RelayCommand]
        public void Close()
        {
            // Clearing processingMdnsSearch first makes a running mDNS search return at its next
            // device instead of filling the list after the dialog has closed.
            this.processingMdnsSearch = null;
            _close.Invoke();
        }

        /// <summary>
        /// Back this page.
        /// </summary>
        [RelayCommand]
        public void Back()
        {
            // All three mode radio buttons are cleared, the list is emptied, any running mDNS
            // search is told to stop and the register button hidden. SelectedSymbolicName,
            // IPAddress and USBDriverList keep their values.
            this.CandidatePrinterList.Clear();
            this.processingMdnsSearch = null;

            this.AutoRadioBtn = false;
            this.NetworkRadioBtn = false;
            this.USBRadioBtn = false;
            this.IsVisibleBackButton = false;
            this.IsVisibleRegisterButton = false;
            this.IsVisibleProcessingIcon = false;
        }

        /// <summary>
        /// Gets or sets the selected driver index.
        /// </summary>
        public int SelectedDriverIndex
        {
            get
            {
                return this._selectedDriverIndex;
            }

            set
            {
                // Every assignment, including the same value or -1, raises the change notification
                // and starts a USB search, which returns immediately when the index lies outside
                // USBDriverList.
                this._selectedDriverIndex = value;
                this.OnPropertyChanged("SelectedDriverIndex");
                SearchPrinterByUSB();
            }
        }

        /// <summary>
        /// CandidatePrinter.
        /// </summary>
        public partial class CandidatePrinter : ViewModel
        {
            /// <summary>
            /// Gets the machineid.
            /// </summary>
            public string Machineid
            {
                // CandidatePrinter holds one discovered printer whose discovery fields are fixed
                // in the constructor and read-only. IsCheck and IsEnable are observable flags:
                // RegisterPrinterAsync registers only candidates with IsCheck set and clears
                // IsEnable on all of them while it runs.
                get { return _machineid; }
            }
            private readonly string _machineid;

            /// <summary>
            /// Gets the version.
            /// </summary>
            public string Version
            {
                get { return _version; }
            }
            private readonly string _version;

            /// <summary>
            /// Gets the dllname.
            /// </summary>
            public string Dllname
            {
                get { return _dllname; }
            }
            private readonly string _dllname;

            /// <summary>
            /// Gets the IPaddress.
            /// </summary>
            public IPAddress IPaddress
            {
                get { return _ipaddress; }
            }
            private readonly IPAddress _ipaddress;

            /// <summary>
            /// Gets a value indicating whether the tls.
            /// </summary>
            public bool IsTLS
            {
                get { return _isTLS; }
            }
            private readonly bool _isTLS;

            /// <summary>
            /// Gets the issuer.
            /// </summary>
            public string Issuer
            {
                get { return _issuer; }
            }
            private readonly string _issuer;

            /// <summary>
            /// Gets the subject.
            /// </summary>
            public string Subject
            {
                get { return _subject; }
            }
            private readonly string _subject;

            /// <summary>
            /// Gets the certHash.
            /// </summary>
            public string CertHash
            {
                get { return _certHash; }
            }
            private readonly string _certHash;

            /// <summary>
            /// Gets or sets a value indicating whether the check.
            /// </summary>
            [ObservableProperty]
            private bool _isCheck = false;

            /// <summary>
            /// Gets or sets a value indicating whether the enable.
            /// </summary>
            [ObservableProperty]
            private bool _isEnable = true;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="machineid">machineid.</param>
            /// <param name="version">version.</param>
            /// <param name="dllname">dllname.</param>
            /// <param name="ipaddress">ipaddress.</param>
            /// <param name="isTLS">isTLS.</param>
            /// <param name="issuer">issuer.</param>
            /// <param name="subject">subject.</param>
            /// <param name="certHash">certHash.</param>
            public CandidatePrinter(string machineid, string version, string dllname, IPAddress ipaddress, bool isTLS = false, string issuer = "", string subject = "", string certHash = "")
            {
                // The TLS and certificate parameters default to false and empty strings, which is
                // what USB candidates receive; network candidates pass the values read from the
                // search result.
                this._machineid = machineid;
                this._version = version;
                this._dllname = dllname;
                this._ipaddress = ipaddress;
                this._isTLS = isTLS;
                this._issuer = issuer;
                this._subject = subject;
                this._certHash = certHash;
            }
        }

        /// <summary>
        /// USB DriverName.
        /// </summary>
        public class DriverName
        {
            /// <summary>
            /// Gets or sets <see cref="Name"/>.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="name">Name.</param>
            public DriverName(string name)
            {
                // Each DriverName wraps one name from the reflected driver list, and
                // SearchPrinterByUSB passes Name as its search key.
                Name = name;
            }
        }
    }
}
