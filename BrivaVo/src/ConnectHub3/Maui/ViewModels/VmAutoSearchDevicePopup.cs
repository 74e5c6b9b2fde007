/*
 * Registers the printers the user ticked in a popup list, matching each one by Machineid against
 * the shared printer list that DIContainer.PrinterCommanderInstance() exposes. A port that parses
 * as an IP address goes down the network path. Any other port goes down the USB path, which runs
 * on Windows only. In both paths, other printers using the same port are cleared first. The
 * printer is then either updated or newly registered, and a connection is requested for it.
 * Per-printer problems are collected into one alert, and the popup closes when the work ends.
 */
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Maui.Models;
using System.Collections.ObjectModel;
using System.Net;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    public partial class VmAutoSearchDevicePopup : ViewModel
    {
        /// <summary>画面インスタンス(呼び元の画面インスタンス)</summary>
        private readonly Popup _popup;

        /// <summary>画面要素(候補プリンタのリスト)</summary>
        [ObservableProperty]
        ObservableCollection<CandidatePrinter> _candidatePrinterList = new();

        /// <summary>
        /// The OK colour is held as a hex string, while the Cancel colour is a Color. Both fields
        /// are typed object so that either form can be bound.
        /// </summary>
        [ObservableProperty]
        object _okButtonColor = "#4472C4";

        [ObservableProperty]
        object _cancelButtonColor = Colors.Gray;

        /// <summary>
        /// The register button and the processing indicator change as a pair. RegisterPrinterAsync
        /// hides the button and shows the indicator while it works. Only the no-selection path
        /// brings the button back.
        /// </summary>
        [ObservableProperty] bool _isVisibleRegisterButton = true;
        /// <summary>インジケーター</summary>
        [ObservableProperty] bool _isVisibleProcessingIcon;

        /// <summary>
        /// These defaults equal what UpdateContentsSize gives at density 1, except for the two
        /// spacings. That method sets the spacings to 0 at density 1.
        /// </summary>
        [ObservableProperty] double _sizeL = 30;
        [ObservableProperty] double _sizeM = 20;
        [ObservableProperty] double _sizeS = 10;
        [ObservableProperty] double _buttonHeight = 30;
        [ObservableProperty] double _buttonWidth = 110;
        [ObservableProperty] double _buttonFontSize = 18;
        [ObservableProperty] double _rowHeight = 35;
        [ObservableProperty] double _checkBoxScale = 1;
        [ObservableProperty] double _lineSpacing = -5.6;
        [ObservableProperty] double _controlSpacing = -2.8;
        [ObservableProperty] Thickness _margin1 = new Thickness(10, 0);

        /// <summary>画面相互遷移コールバック</summary>
        public Action<string, string, string>? _displayAlert;

        /// <summary>
        /// The candidates are copied into an ObservableCollection, so later removals update the
        /// view. The popup is kept so that both the register and cancel paths can close it.
        /// </summary>
        public VmAutoSearchDevicePopup(Popup popup, List<CandidatePrinter> newDevices)
        {
            _popup = popup;
            CandidatePrinterList = newDevices.ToObservableCollection();
        }
        /// <summary>
        /// Resets the button and indicator to their idle state, the same state the no-selection
        /// path restores.
        /// </summary>
        public void Initialize()
        {
            IsVisibleRegisterButton = true;
            IsVisibleProcessingIcon = false;
        }

        /// <summary>
        /// Sizes are divided by density, and spacings are multiplied by it. At density 2, SizeL
        /// becomes 15, ButtonWidth 55 and CheckBoxScale 0.5, while LineSpacing becomes -11.2 and
        /// ControlSpacing -5.6.
        /// </summary>
        public void UpdateContentsSize(double density)
        {
            SizeL = 30/density;
            SizeM = 20/density;
            SizeS = 10/density;
            ButtonHeight = 30/density;
            ButtonWidth = 110/density;
            ButtonFontSize = 18/density;
            RowHeight = 35/density;
            CheckBoxScale = 1/density;
            // This must follow the SizeS assignment, because the margin takes the value just
            // scaled.
            Margin1 = new Thickness(SizeS, 0);
            // Negative spacing is used only when density is not 1. At exactly 1 both spacings are
            // 0, not the -5.6 and -2.8 field defaults.
            if (density != 1)
            {
                LineSpacing = -5.6 * density;
                ControlSpacing = -2.8 * density;
            }
            else
            {
                LineSpacing = 0;
                ControlSpacing = 0;
            }
        }


        /// <summary>
        /// Walks the ticked candidates one at a time, awaiting each registration and connect before
        /// moving on. Problems are gathered into alertText rather than stopping the loop, so the
        /// later printers are still tried.
        /// </summary>
        public async Task RegisterPrinterAsync()
        {
            IsVisibleRegisterButton = false;
            IsVisibleProcessingIcon = true;

            // Rows are locked while the work runs. They are unlocked again only when nothing was
            // ticked, because every other path closes the popup.
            foreach (var printer in CandidatePrinterList)
            {
                printer.IsEnable = false;
            }

            try
            {
                // チェックされたプリンターのみ取得
                List<CandidatePrinter> filteredCandidatePrinterList = new List<CandidatePrinter>();
                filteredCandidatePrinterList.AddRange(CandidatePrinterList.Where(printer => printer.IsCheck));
                // Iterating this separate list lets the loop remove registered entries from
                // CandidatePrinterList without changing the sequence being enumerated.
                List<CandidatePrinter> checkedPrinters = filteredCandidatePrinterList;

                // プリンタが選択されていない場合
                if (checkedPrinters.Count == 0)
                {
                    // With no tick, the user is told so, the idle state and row enabling are
                    // restored, and the popup stays open for another try.
                    _displayAlert?.Invoke("", Properties.Resources.PrinterUnselectMsg, "OK");

                    IsVisibleRegisterButton = true;
                    IsVisibleProcessingIcon = false;

                    foreach (var printer in CandidatePrinterList)
                    {
                        printer.IsEnable = true;
                    }
                    // This return skips the close at the end of the method, which is the only way
                    // the popup survives a press of Register.
                    return;
                }

                List<string> alertText = new();

                // 選択されたプリンタのみをループ
                foreach (var checkedPrinter in checkedPrinters)
                {

                    // A missing id or version counts as a registration failure. When the id is
                    // empty, the message begins with ": ".
                    if (string.IsNullOrEmpty(checkedPrinter.Machineid) || string.IsNullOrEmpty(checkedPrinter.Version))
                    {
                        alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.FailedPrinterRegistrationMsg);
                    }
                    else
                    {
                        // IPアドレスの場合
                        if (IPAddress.TryParse(checkedPrinter.Port, out var ipAddress))
                        {
                            // 他のプリンターが同一IPの場合はクリア
                            foreach (var pPrinter in DIContainer.PrinterCommanderInstance().PrinterList)
                            {
                                // Any other printer already holding this address is set to
                                // 0.0.0.0. It is also marked Inactive unless it is in Error, so
                                // two entries never share an address.
                                if (object.Equals(pPrinter.Value.GetPort(), ipAddress) && !pPrinter.Key.Equals(checkedPrinter.Machineid))
                                {
                                    pPrinter.Value.SetPort(new IPAddress(new byte[] { 0, 0, 0, 0 }));
                                    if (pPrinter.Value.ConnectionStatus != PrinterConnectStatusEnum.Error)
                                        pPrinter.Value.ConnectionStatus = PrinterConnectStatusEnum.Inactive;
                                }
                            }

                            // 登録済みプリンターだった場合
                            if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(checkedPrinter.Machineid))
                            {
                                var registeredPrinter = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];


                                // IP変更して再接続
                                if (!object.Equals(registeredPrinter.GetPort(), ipAddress))
                                {
                                    // The port is changed only if it differs. A reconnect follows
                                    // only when SetPort reports success and the printer is not in
                                    // Error. Already-registered candidates are not removed from
                                    // the list.
                                    if (registeredPrinter.SetPort(ipAddress))
                                    {
                                        if (registeredPrinter.ConnectionStatus != PrinterConnectStatusEnum.Error)
                                            await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(registeredPrinter, PrinterConnectSettingsEnum.Connect, true, false);
                                    }
                                }
                            }
                            // 未登録プリンターだった場合
                            else
                            {

                                // プリンター登録
                                if (await DIContainer.PrinterCommanderInstance().RegisterPrinter(checkedPrinter.Machineid, checkedPrinter.Version, ipAddress,
                                            checkedPrinter.Dllname, checkedPrinter.CertHash))
                                {

                                    CandidatePrinterList.Remove(checkedPrinter);

                                    var newPrinter = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];

                                    // プリンタへ通信可否AlertLabel
                                    if (newPrinter.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
                                    {
                                        alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.UnsupportedMsg);
                                    }

                                    // A connect is requested even when the model is Unsupported.
                                    // The unsupported note is reported in the combined alert.
                                    await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(newPrinter, PrinterConnectSettingsEnum.Connect, true, false);
                                }
                                else
                                {
                                    alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.FailedPrinterRegistrationMsg);
                                }
                            }
                        }
                        else
                        {
                            // USBの場合
                            if (OperatingSystem.IsWindows())
                            {
                                // An empty Port also ends up here, since it fails
                                // IPAddress.TryParse. On other platforms a non-IP port is skipped
                                // with no alert.
                                if (string.IsNullOrEmpty(checkedPrinter.Port))
                                {
                                    alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.FailedPrinterRegistrationMsg);
                                }
                                else
                                {
                                    // 他のプリンターが同一USBの場合はクリア
                                    foreach (var pPrinter in DIContainer.PrinterCommanderInstance().PrinterList)
                                    {
                                        if (object.Equals(pPrinter.Value.GetPort(), checkedPrinter.Port) && !pPrinter.Key.Equals(checkedPrinter.Machineid))
                                        {
                                            // Other printers on the same USB port get an empty
                                            // port and are marked Inactive unless in Error, as in
                                            // the network path.
                                            pPrinter.Value.SetPort(string.Empty);
                                            if (pPrinter.Value.ConnectionStatus != PrinterConnectStatusEnum.Error)
                                                pPrinter.Value.ConnectionStatus = PrinterConnectStatusEnum.Inactive;
                                        }
                                    }

                                    // プリンター登録
                                    if (await DIContainer.PrinterCommanderInstance().RegisterPrinter(checkedPrinter.Machineid, checkedPrinter.Version, checkedPrinter.Port, checkedPrinter.Dllname, ""))
                                    {
                                        // The USB registration passes an empty certificate hash,
                                        // and the candidate's CertHash is used only on the IP
                                        // path.
                                        CandidatePrinterList.Remove(checkedPrinter);

                                        var newPrinter = DIContainer.PrinterCommanderInstance().PrinterList[checkedPrinter.Machineid];

                                        // プリンタへ通信可否AlertLabel
                                        if (newPrinter.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
                                        {
                                            alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.UnsupportedMsg);
                                        }

                                        // 通信可能な状態であればプリンターアクセス
                                        await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(newPrinter, PrinterConnectSettingsEnum.Connect, true, false);
                                    }
                                    else
                                    {
                                        alertText.Add(checkedPrinter.Machineid + ": " + Properties.Resources.FailedPrinterRegistrationMsg);
                                    }
                                }
                            }
                        }
                    }
                }

                if (0 < alertText.Count)
                {
                    // All per-printer messages are shown in one dialog, one per line, and only if
                    // at least one exists.
                    _displayAlert?.Invoke("", string.Join("\r\n", alertText), "OK");
                }
            }
            catch (Exception er)
            {
                // Any exception from any printer ends the whole loop. Printers handled before it
                // stay registered. A generic message is shown, and only the exception text is
                // logged.
                _displayAlert?.Invoke("", Properties.Resources.MemoryLeakMsg ?? "", "OK");
                Log.logger.Info("RegisterPrinterError: " + er.Message);
            }

            // The button stays hidden, because the popup is about to close.
            IsVisibleRegisterButton = false;
            IsVisibleProcessingIcon = false;

            // The popup closes after a full run or after an exception, but not on the no-selection
            // return.
            await _popup.CloseAsync();
        }

        /// <summary>
        /// RelayCommand generates RegisterButtonCommand from this method for the view to bind.
        /// </summary>
        [RelayCommand]
        public async Task RegisterButton()
        {
            await RegisterPrinterAsync();
        }

        /// <summary>
        /// Closes without registering or changing any printer.
        /// </summary>
        [RelayCommand]
        public async Task CancelButton()
        {
            await _popup.CloseAsync();
        }

        /// <summary>
        /// プリンタリストのクラス
        /// </summary>
        public partial class CandidatePrinter : ViewModel
        {
            /// <summary>
            /// Identity and connection data are fixed at construction. Only the tick state and
            /// enablement below can change.
            /// </summary>
            private readonly string _machineid;
            private readonly string _version;
            private readonly string _dllname;
            private readonly string _port;
            private readonly bool _isTLS;
            private readonly string _issuer;
            private readonly string _subject;
            private readonly string _certHash;

            /// <summary>
            /// IsCheck selects the row for registration, and IsEnable is cleared for every row
            /// while registration runs.
            /// </summary>
            [ObservableProperty] bool _isCheck;
            [ObservableProperty] bool _isEnable = true;

            public CandidatePrinter(string machineid, string version, string dllname, string port, 
                                    bool isTLS = false, string issuer = "", string subject = "", string certHash = "")
            {
                _machineid = machineid;
                _version = version;
                _dllname = dllname;
                _port = port;
                _isTLS = isTLS;
                _issuer = issuer;
                _subject = subject;
                _certHash = certHash;
            }

            public string Machineid { get => _machineid; }
            public string Version { get => _version; }
            public string Dllname { get => _dllname; }
            public string Port { get => _port; }
            public bool IsTLS { get => _isTLS; }
            public string Issuer { get => _issuer; }
            public string Subject { get => _subject; }
            public string CertHash { get => _certHash; }
        }
    }
}
