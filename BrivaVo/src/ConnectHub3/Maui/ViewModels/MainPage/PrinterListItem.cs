/*
 * Builds the list entry for one device from a PrinterModel and keeps it in step with that model.
 * The constructor derives the display values and sorts the device's add-on modules into a firmware
 * updater, windowless modules and windowed modules. It then subscribes to model and parameter
 * change events. Handlers refresh the status text, icon, address, name and version, and call
 * UpdateCarouselView with the machine ID. A background loop rechecks notification and
 * firmware-update flags after 10 seconds and then every 30 seconds. The nested ModuleListItem
 * loads one module control asynchronously and polls its notification flag on the same schedule.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.Views;
using BrivaVo.CommonUtility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.ViewModels.MainPage
{
    /// <summary>
    /// プリンターリストに登録するアイテム（プリンター単位）
    /// </summary>
    public partial class PrinterListItem : ViewModel
    {
        #region private field
        /// <summary>
        /// Set once in the constructor to "VER" or "FIRMWARE_VERSION", whichever gives the start-up
        /// version; the parameter change handler accepts either key on its own.
        /// </summary>
        private string firmVerParamName = string.Empty;
        /// <summary>
        /// Modules that get no icon in ModuleList but still count in CheckNotification.
        /// </summary>
        private readonly List<ModuleListItem> NoWindowModuleList = new List<ModuleListItem>();
        /// <summary>
        /// Backs GetLocalizedString; built over the app's Resources type.
        /// </summary>
        private readonly ResourceManager _resourceManager;
        private System.Action<PrinterModel, Action> SettingsClickAct { get; set; }

        /// <summary>
        /// The device this entry mirrors; its PropertyChanged and Parameter.PropertyChanged events
        /// drive the handlers below.
        /// </summary>
        private PrinterModel Model { get; set; }

        /// <summary>
        /// Passed to SettingsView and to every ModuleListItem as their close callback.
        /// </summary>
        private Action Close { get; set; }

        private Action<ContentView>? OpenOverView { get; set; }

        /// <summary>
        /// Invoked with the machine ID when the entry is clicked.
        /// </summary>
        private Action<string>? ShowCarouselFromList { get; set; }

        /// <summary>
        /// Invoked with the machine ID after any displayed value is refreshed, whether or not it
        /// changed.
        /// </summary>
        private Action<string>? UpdateCarouselView { get; set; }

        /// <summary>
        /// Set only when the submodule list contains "FirmwareUpdater.dll"; while null,
        /// IsSupportedFirmwareUpdate returns false and FirmwareUpdateClicked does nothing.
        /// </summary>
        private ModuleListItem? FirmwareUpdater { get; set; }
        #endregion

        #region property

        /// <summary>
        /// The toolkit generates a public property for each field marked this way; the constructor
        /// writes the fields directly, so those first values raise no change notification, while
        /// later writes through the properties do.
        /// </summary>
        [ObservableProperty]
        public string _machineid = string.Empty;

        [ObservableProperty]
        public string _displayName = string.Empty;

        /// <summary>
        /// デバイス選択画面に表示するNickNameの文字数
        /// </summary>
        [ObservableProperty]
        public int _displayNameLength;

        /// <summary>
        /// デバイス選択画面に表示するNickNameのサイズ
        /// </summary>
        [ObservableProperty]
        public int _displayNickNameSize;

        /// <summary>
        /// The stream factory makes a fresh MemoryStream over the model's byte array each time the
        /// image is loaded.
        /// </summary>
        [ObservableProperty]
        public ImageSource _machineImage;

        [ObservableProperty]
        private object? _machineImageColor = Colors.Transparent;

        [ObservableProperty]
        public Styles.IconData _connectStatusIcon;

        /// <summary>
        /// True when any windowed, windowless or firmware module reports a notification; refreshed
        /// only by the polling loop.
        /// </summary>
        [ObservableProperty]
        private bool _isExistNotification;

        [ObservableProperty]
        private string? _printerStatus = string.Empty;

        [ObservableProperty]
        private string? _modelName = string.Empty;

        [ObservableProperty]
        private string? _serialNumber = string.Empty;

        [ObservableProperty]
        private string? _firmwareVersion = string.Empty;

        [ObservableProperty]
        private string? _ipAddress = string.Empty;

        /// <summary>
        /// Mirrors the firmware updater's notification flag; stays false when there is no updater.
        /// </summary>
        [ObservableProperty]
        private bool _isNeedFirmwareUpdate;

        /// <summary>
        /// Set true at construction for Confirmed or Exist; the ConnectionSettings handler later
        /// sets it the same way.
        /// </summary>
        [ObservableProperty]
        private bool _isRegistered;

        /// <summary>
        /// Cleared in the constructor when the model's direct base class is named "USBModel".
        /// </summary>
        [ObservableProperty]
        private bool _isShowIpAddress = true;

        [ObservableProperty]
        private string? _settingsText = "Settings";

        [ObservableProperty]
        private bool _settingsEnable = true;

        /// <summary>
        /// Only modules whose control reports a window; these are the icons shown under the entry.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ModuleListItem>? _moduleList = new ObservableCollection<ModuleListItem>();

        [ObservableProperty]
        private bool _isShowList = true;

        [ObservableProperty]
        private double _listItemHeight = 150;

        /// <summary>
        /// Set by SetStatusIconVisibility from the status the icon rules chose.
        /// </summary>
        [ObservableProperty]
        private bool _isVisibleStatusIcon = true;

        /// <summary>
        /// プリンターリストの設定ボタンのView
        /// </summary>
        public SettingsView SettingsView { get; private set; }
        #endregion

        #region action

        /// <summary>
        /// リスト項目クリック時のActionです。
        /// </summary>
        [RelayCommand]
        public void ListItemClicked()
        {
            // Passes the machine ID so the carousel can select this device.
            ShowCarouselFromList?.Invoke(Model.MachineID);
        }

        [RelayCommand]
        public void FirmwareUpdateClicked()
        {
            // Opens the updater's view the same way a click on its module icon would.
            FirmwareUpdater?.AppIconClicked();
        }
        #endregion

        #region constructor
        /// <summary>
        /// <see cref="PrinterListItem"/>クラスの新しいインスタンスです。
        /// </summary>
        public PrinterListItem(PrinterModel model, Action<ContentView> openOverView, Action closeOverView,
            Action<string>? showCarouselFromList, Action<string>? updateCarouselView)
        {
            _resourceManager = new System.Resources.ResourceManager(typeof(Resources));
            //プロパティに初期値セット
            _machineid = model.MachineID;
            // An empty or null nickname falls back to the machine ID.
            _displayName = string.IsNullOrEmpty(model.Nickname) ? model.MachineID : model.Nickname;
            _displayNameLength = DisplayName.Length;
            // Name width: under 6 characters gives 140, 6 to 19 give length*5+120, and 20 or more
            // give 220. For example, 10 characters give 170.
            if (DisplayName.Length < 6)
            {
                _displayNickNameSize = 140;
            }
            else if (DisplayName.Length < 20)
            {
                _displayNickNameSize = DisplayName.Length * 5 + 120;
            }
            else
            {
                _displayNickNameSize = 220;
            }
            // The lambda captures the model, so the byte array is read each time the image is
            // loaded.
            _machineImage = ImageSource.FromStream(() => new MemoryStream(model.MachineImage));
            // The raw connection status picks the first icon; Initialize at the end of the
            // constructor replaces it using the full rules in UpdateStatusIcon.
            _connectStatusIcon = Styles.IconDatas[model.ConnectionStatus];
            Model = model;
            // In the default branch this reads Model.MachineID.
            _printerStatus = GetDisplayStatusMessages(model.DisplayStatus);
            // From here, model and parameter changes reach Model_PropertyChanged and
            // ModelParameter_PropertyChanged.
            model.PropertyChanged += Model_PropertyChanged;
            model.Parameter.PropertyChanged += ModelParameter_PropertyChanged;
            // Shows the port's text, or empty when GetPort returns null.
            _ipAddress = model.GetPort()?.ToString() ?? string.Empty;
            _isNeedFirmwareUpdate = false;
            _isRegistered = model.ConnectionSettings == PrinterConnectSettingsEnum.Confirmed ||
                            model.ConnectionSettings == PrinterConnectSettingsEnum.Exist;

            // The callbacks are stored only after the initial status text has been computed above.
            Close = closeOverView;
            OpenOverView = openOverView;
            ShowCarouselFromList = showCarouselFromList;
            UpdateCarouselView = updateCarouselView;

            SettingsView = new SettingsView(model, Close);
            SetStatusIconVisibility(model.ConnectionStatus);

            // The machine ID is split on underscores: "ABC_123" gives model "ABC" and serial
            // "123", and any other part count leaves both empty.
            var machineidInfo = model.MachineID.Split('_');
            if (machineidInfo.Length == 2)
            {
                _modelName = machineidInfo[0];
                _serialNumber = machineidInfo[1];
            }

            foreach (var module in model.SubmoduleList)
            {
                // Sub modules get three arguments (the model, this machine's D2CInvoke delegate
                // and the SQLite accessor); ModuleListItem uses that count to call
                // CreateSubModuleControl.
                var args = new object[] { model, new Func<JObject, Task<JObject>>(DIContainer.CloudUploaderInstance(model.MachineID).D2CInvoke), DIContainer.SQLiteAccessorInstance() };
                // ModuleListItem loads its control asynchronously, so SubModule may still be null
                // here; a null SubModule counts as having no window.
                var moduleItem = new ModuleListItem(module, args, openOverView, closeOverView);
                
                // FirmUpとウィンドウを持たないモジュールは専用リストに入れる
                if (module == "FirmwareUpdater.dll")
                {
                    FirmwareUpdater = moduleItem;
                    // Start-up value only; the polling loop below rereads it.
                    IsNeedFirmwareUpdate = FirmwareUpdater.IsExistNotification;
                }
                else if (!(moduleItem.SubModule?.HasWindow() ?? false))
                {
                    NoWindowModuleList.Add(moduleItem);
                }
                else
                {
                    ModuleList.Add(moduleItem);
                }
            }
            foreach (var module in model.DefaultModuleList)
            {
                // Default modules get two arguments with no model, so ModuleListItem calls
                // CreateDefaultModuleControl; no firmware-updater check applies to them.
                var args = new object[] { new Func<JObject, Task<JObject>>(DIContainer.CloudUploaderInstance(model.MachineID).D2CInvoke), DIContainer.SQLiteAccessorInstance() };
                var moduleItem = new ModuleListItem(module, args, openOverView, closeOverView);

                // ウィンドウを持たないモジュールは専用リストに入れる
                if (!(moduleItem.SubModule?.HasWindow() ?? false))
                {
                    NoWindowModuleList.Add(moduleItem);
                }
                else
                {
                    ModuleList.Add(moduleItem);
                }
            }
            // Only the direct base class name is compared, so deeper inheritance does not match.
            if (model.GetType().BaseType?.Name == "USBModel")
            {
                _isShowIpAddress = false;
            }

            // UCPのプロパティ名が変更された。新GUI対応のUCPに更新されれば不要になる
            firmVerParamName =
                string.IsNullOrEmpty(model.Parameter.GetParameter("VER")?.ToString()) ? "FIRMWARE_VERSION" : "VER";
            // Falls back to "FIRMWARE_VERSION" when "VER" is missing or empty, then formats it, so
            // "3.5" shows as "3.50".
            _firmwareVersion = GetVersionForDisplay(model.Parameter.GetParameter(firmVerParamName)?.ToString() ?? string.Empty);
            // ViewModel生成時にAppIconを生成するとAppIconのEnterイベントが発火していても通知が表示されない
            // これを防ぐために10秒待つ
            Task.Run(async () =>
            {
                // The first refresh waits 10 seconds, then updates both flags and the carousel.
                await Task.Delay(10000);
                IsNeedFirmwareUpdate = FirmwareUpdater?.IsExistNotification ?? false;
                IsExistNotification = CheckNotification();
                UpdateCarouselView?.Invoke(_machineid);

                // The loop has no exit and runs on a thread-pool thread, setting bound properties
                // and calling UpdateCarouselView every 30 seconds.
                while (true)
                {
                    await Task.Delay(30 * 1000);

                    IsNeedFirmwareUpdate = FirmwareUpdater?.IsExistNotification ?? false;
                    IsExistNotification = CheckNotification();
                    UpdateCarouselView?.Invoke(_machineid);
                }
            });

            // Applies the prioritised icon rules once all fields, including Model, are set.
            this.Initialize();
        }
        #endregion

        #region public method
        /// <summary>
        /// Public so callers can rerun the icon rules against the current model.
        /// </summary>
        public void Initialize()
        {
            UpdateStatusIcon(Model);
        }

        public PrinterModel GetPrinterModel()
        {
            return Model;
        }

        /// <summary>
        /// ファームウェアアップデートに対応しているか
        /// </summary>
        public bool IsSupportedFirmwareUpdate()
        {
            // True only when the device listed "FirmwareUpdater.dll" as a submodule.
            return FirmwareUpdater != null;
        }
        #endregion

        #region private method
        /// <summary>
        /// Rules are checked in order and the first match wins: null, NoPermission, Disconnect,
        /// Unknown display status (shown as Error), NotConfirmed settings, Block settings (shown as
        /// Error), and otherwise the raw connection status. For example, an Unknown display status
        /// shows Error even when the settings are NotConfirmed.
        /// </summary>
        private void UpdateStatusIcon(PrinterModel? model)
        {
            if (model == null)
            {
                this.ConnectStatusIcon = Styles.IconDatas[PrinterConnectStatusEnum.Disconnect];
                SetStatusIconVisibility(PrinterConnectStatusEnum.Disconnect);
                return;
            }

            if (model.ConnectionStatus == PrinterConnectStatusEnum.NoPermission)
            {
                this.ConnectStatusIcon = Styles.IconDatas[PrinterConnectStatusEnum.NoPermission];
                SetStatusIconVisibility(PrinterConnectStatusEnum.NoPermission);
                return;
            }

            if (model.ConnectionStatus == PrinterConnectStatusEnum.Disconnect)
            {
                ConnectStatusIcon = Styles.IconDatas[PrinterConnectStatusEnum.Disconnect];
                SetStatusIconVisibility(PrinterConnectStatusEnum.Disconnect);
                return;
            }

            if (model.DisplayStatus == PrinterDisplayStatusEnum.Unknown)
            {
                ConnectStatusIcon = Styles.IconDatas[PrinterConnectStatusEnum.Error];
                SetStatusIconVisibility(PrinterConnectStatusEnum.Error);
                return;
            }

            if (model.ConnectionSettings == PrinterConnectSettingsEnum.NotConfirmed)
            {
                this.ConnectStatusIcon = Styles.IconDatas[PrinterConnectStatusEnum.NotConfirmed];
                SetStatusIconVisibility(PrinterConnectStatusEnum.NotConfirmed);
                return;
            }

            if (model.ConnectionSettings == PrinterConnectSettingsEnum.Blocked)
            {
                this.ConnectStatusIcon = Styles.IconDatas[PrinterConnectStatusEnum.Error];
                SetStatusIconVisibility(PrinterConnectStatusEnum.Error);
                return;
            }

            this.ConnectStatusIcon = Styles.IconDatas[model.ConnectionStatus];
            SetStatusIconVisibility(model.ConnectionStatus);
        }

        private void SetStatusIconVisibility(PrinterConnectStatusEnum status)
        {
            // Relies on the numeric order of PrinterConnectStatusEnum: any value from Disconnect
            // through NotConfirmed inclusive shows the icon, so reordering that enum changes which
            // statuses are visible.
            if (status >= PrinterConnectStatusEnum.Disconnect &&
                status <= PrinterConnectStatusEnum.NotConfirmed)
            {
                this.IsVisibleStatusIcon = true;
            }
            else
            {
                this.IsVisibleStatusIcon = false;
            }
        }

        /// <summary>
        /// アプリ内のリソースファイルから文字列を取得します
        /// </summary>
        private string GetLocalizedString(string key)
        {
            // A null culture makes ResourceManager use the current UI culture; a missing key
            // yields an empty string.
            return _resourceManager.GetString(key, System.Globalization.CultureInfo.DefaultThreadCurrentUICulture) ?? string.Empty;
        }

        /// <summary>
        /// こちらが持っているステータス情報をアプリ内でのメッセージ文字列に変換
        /// </summary>
        private string GetDisplayStatusMessages(PrinterDisplayStatusEnum? displayStatus)
        {
            // Unknown, null and any other unlisted status fall to the default branch. That branch
            // shows the untrusted-connection message when this machine ID is in the commander's
            // restricted certificate list, and the unknown message otherwise.
            return displayStatus switch
            {
                PrinterDisplayStatusEnum.Printing => GetLocalizedString("StatusMessagePrinting"),
                PrinterDisplayStatusEnum.Cutting => GetLocalizedString("StatusMessageCutting"),
                PrinterDisplayStatusEnum.Maintenance => GetLocalizedString("StatusMessageMaintenance"),
                PrinterDisplayStatusEnum.Error => GetLocalizedString("StatusMessageError"),
                PrinterDisplayStatusEnum.Standby => GetLocalizedString("StatusMessageStandby"),
                PrinterDisplayStatusEnum.SubPowerOff => GetLocalizedString("StatusMessageSubpowerOff"),
                _ => DIContainer.PrinterCommanderInstance().MyRestrictedCerts.Any(item => item.Machineid == Model.MachineID) ?
                        GetLocalizedString("StatusMessageUntrustedConnection") : GetLocalizedString("StatusMessageUnknown")
            };
        }

        /// <summary>
        /// Each recognised property refreshes only the values that depend on it and then calls
        /// UpdateCarouselView; other property names are ignored.
        /// </summary>
        private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConnectionStatus")
            {
                PrinterStatus = GetDisplayStatusMessages((sender as PrinterModel)?.DisplayStatus);
                UpdateStatusIcon(sender as PrinterModel);
                UpdateCarouselView?.Invoke((sender as PrinterModel)?.MachineID ?? string.Empty);
            }
            else if (e.PropertyName == "ConnectionSettings")
            {
                // Reads Model rather than sender; on Confirmed, the firmware updater's module is
                // initialised again if it has loaded.
                if (Model.ConnectionSettings == PrinterConnectSettingsEnum.Confirmed)
                {
                    IsRegistered = true;
                    if (FirmwareUpdater?.SubModule != null)
                    {
                        FirmwareUpdater.SubModule.Initialize();
                    }
                }
                else
                {
                    IsRegistered = Model.ConnectionSettings == PrinterConnectSettingsEnum.Exist;
                }
                UpdateStatusIcon(sender as PrinterModel);
                UpdateCarouselView?.Invoke((sender as PrinterModel)?.MachineID ?? string.Empty);
            }
            else if (e.PropertyName == "DisplayStatus")
            {
                PrinterStatus = GetDisplayStatusMessages((sender as PrinterModel)?.DisplayStatus);
                UpdateStatusIcon(sender as PrinterModel);
                UpdateCarouselView?.Invoke((sender as PrinterModel)?.MachineID ?? string.Empty);
            }
            // ポートを使用する場合は、プロパティChangedイベントも発火させる。
            else if (e.PropertyName == "Port")
            {
                // Keeps the address in step with a port change; a null port or sender gives an
                // empty string.
                this.IpAddress = (sender as PrinterModel)?.GetPort()?.ToString() ?? string.Empty;
                UpdateCarouselView?.Invoke((sender as PrinterModel)?.MachineID ?? string.Empty);
            }
            else if (e.PropertyName == "Nickname" && sender is PrinterModel printer)
            {
                // DisplayName is refreshed together with its length and size values, using the
                // main page's width rules for the current display density.
                DisplayName = !string.IsNullOrEmpty(printer.Nickname)
                    ? printer.Nickname
                    : printer.MachineID;
                DisplayNameLength = DisplayName.Length;
                DisplayNickNameSize = (int)((DisplayName.Length < 6 ? 140
                    : DisplayName.Length < 20 ? DisplayName.Length * 5 + 120 : 220) / DeviceDisplay.MainDisplayInfo.Density);
                UpdateCarouselView?.Invoke(printer.MachineID);
            }
        }

        private void ModelParameter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Either key updates the version, whichever one the constructor chose.
            if (e.PropertyName == "VER" || e.PropertyName == "FIRMWARE_VERSION")
            {
                FirmwareVersion = GetVersionForDisplay((sender as PrinterParameter)?.GetParameter(e.PropertyName)?.ToString() ?? string.Empty);
                // The carousel key comes from the "machineid" parameter and is empty when the
                // sender is not a PrinterParameter.
                UpdateCarouselView?.Invoke((sender as PrinterParameter)?.GetParameter("machineid")?.ToString() ?? string.Empty);
            }
        }

        /// <summary>
        /// いずれかのモジュールに通知があるか
        /// </summary>
        private bool CheckNotification()
        {
            // Returns on the first module found with a notification; the order of checks does not
            // change the result.
            if (ModuleList?.Any(item => item.IsExistNotification) ?? false)
            {
                return true;
            }
            if (NoWindowModuleList.Any(item => item.IsExistNotification))
            {
                return true;
            }
            return FirmwareUpdater?.IsExistNotification ?? false;
        }

        /// <summary>
        /// バージョン文字列を表示用に変換（小数部が1桁なら0を補う）
        /// </summary>
        private string GetVersionForDisplay(string ver)
        {
            // Only "integer.integer" strings are reformatted. "1.2" becomes "1.20", "1.25" is
            // unchanged, "1.2.3" and "v1.2" are returned as given, and "01.5" becomes "1.50"
            // because the major part is rewritten from the parsed int while the minor text is
            // kept.
            if (string.IsNullOrEmpty(ver))
            {
                return ver;
            }
            var verInfo = ver.Split('.');
            if (verInfo.Length != 2)
            {
                return ver;
            }
            if (!int.TryParse(verInfo[0], out var major) || !int.TryParse(verInfo[1], out _))
            {
                return ver;
            }
            var minor = verInfo[1];
            if (minor.Length == 1)
            {
                minor += "0";
            }
            return $"{major}.{minor}";
        }
        #endregion

        /// <summary>
        /// プリンターリストに表示するモジュールのアイテム
        /// </summary>
        public partial class ModuleListItem : ViewModel
        {
            #region private field
            /// <summary>
            /// Receives SubModuleContentView when the icon is clicked.
            /// </summary>
            private Action<ContentView>? CreateSubModuleWindow { get; set; }

            private Action? OverViewClose { get; set; }
            #endregion

            #region property
            [ObservableProperty]
            private bool _isExistNotification;

            [ObservableProperty]
            private ImageSource? _appIconImage;

            /// <summary>
            /// Null until Initialize loads a control; the notification poll and HasWindow checks
            /// treat null as no notification and no window.
            /// </summary>
            [ObservableProperty]
            private CommonUtilityControl? _subModule;

            [ObservableProperty]
            private string _appMenuString = string.Empty;

            /// <summary>
            /// Starts as an empty view, so a click before loading finishes opens an empty view.
            /// </summary>
            [ObservableProperty]
            private ContentView _subModuleContentView = new ContentView();

            /// <summary>
            /// Sizes for a density of 1; UpdateContentsSize scales them.
            /// </summary>
            [ObservableProperty]
            private double? _defaultAppButtonSize = 60;

            [ObservableProperty]
            private double? _defaultAppIconSize = 50;

            [ObservableProperty]
            private double? _defaultAppTextSize = 20;

            [ObservableProperty]
            private Thickness _defaultAppIconMargin = new Thickness(10, 0);
            #endregion

            #region constructor
            public ModuleListItem(string dllName, object[] args, Action<ContentView> createSubModuleWindow, Action overViewClose)
            {
                CreateSubModuleWindow = createSubModuleWindow;
                OverViewClose = overViewClose;
                // Not awaited, so the constructor returns before the module loads and the
                // properties fill in later.
                Initialize(dllName, args);
            }
            #endregion

            #region action
            [RelayCommand]
            public void AppIconClicked()
            {
                CreateSubModuleWindow?.Invoke(SubModuleContentView);
            }
            #endregion

            #region public method
            /// <summary>
            /// 画面密度に合わせてアイコン等のサイズを更新します
            /// </summary>
            public void UpdateContentsSize(double density)
            {
                // All four values divide by the density: a density of 2 gives button 30, icon 25,
                // text 10 and a horizontal margin of 5.
                DefaultAppButtonSize = 60 / density;
                DefaultAppIconSize = 50 / density;
                DefaultAppTextSize = 20 / density;
                DefaultAppIconMargin = new Thickness(10 / density, 0);
            }
            #endregion

            #region private method
            private async Task Initialize(string dllName, object[] args)
            {
                try
                {
                    CommonUtilityControl? module = null;
                    // The argument count picks the loader: two means a default module and three
                    // means a sub module; any other count, or a result that is not a
                    // CommonUtilityControl, leaves the module null.
                    if (args.Length == 2 &&
                        await DIContainer.DLLManagerInstance().CreateDefaultModuleControl(dllName, args) is CommonUtilityControl defaultModule)
                    {
                        module = defaultModule;
                    }
                    else if (args.Length == 3 &&
                        await DIContainer.DLLManagerInstance().CreateSubModuleControl(dllName, args) is CommonUtilityControl subModule)
                    {
                        module = subModule;
                    }

                    if (module != null)
                    {
                        AppIconImage = ImageSource.FromStream(() => new MemoryStream(module.GetIconImage()));
                        AppMenuString = module.GetMenuString();
                        IsExistNotification = module.IsExistNotification();
                        // Wires the module's close to the overview close callback before the
                        // control is exposed through SubModuleContentView and SubModule.
                        module.SetCloseAction(OverViewClose);
                        module.NotifySubscription(DIContainer.AccountManagerInstance().SubscriptionPlan);
                        SubModuleContentView = module;
                        SubModule = module;
                        // Runs Initialize on the module again at each sign-in notification.
                        DIContainer.AccountManagerInstance().AddSignInNotification(() => SubModule.Initialize());
                    }
                }
                catch (Exception)
                {
                }

                // 通知の有無を定期的に確認する
                Task.Run(async () =>
                {
                    // Exceptions above are caught and ignored, so polling starts even when no
                    // module loaded; the flag then stays false.
                    await Task.Delay(10000);
                    IsExistNotification = SubModule?.IsExistNotification() ?? false;

                    while (true)
                    {
                        await Task.Delay(30 * 1000);
                        // Like the item-level loop, this has no exit and rechecks every 30
                        // seconds.
                        IsExistNotification = SubModule?.IsExistNotification() ?? false;
                    }
                });
            }
            #endregion
        }
    }
}
