/*
 * Drives the printer settings window by keeping a bindable list of PrinterItem rows in step with
 * the printer commander's shared collection, and by turning button presses into probe, register,
 * move, change and remove requests on that collection. Initialize subscribes to the shared
 * collection and builds the first rows; later Add, Remove and Reset notifications keep the rows
 * current. The View supplies the delegate properties; rows and setting entries are added and
 * removed through them, and each call is skipped while its delegate is null. Picking a row through
 * SelectedPrinter fills the name, address segments and setting combo. Editing an address disables
 * OK and Apply until CheckPrinterAsync confirms the device. Apply or OK then runs ApplyPressed,
 * which registers a new printer in add mode and otherwise edits the selected one. Add mode is not
 * a separate field: it is IsEnableAddPrinterButton being false while automatic registration is
 * off, and several methods branch on that pair.
 */
using Microsoft.Extensions.DependencyInjection;

using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.ConnectHub.WPF.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
    #region VmPrinterSettingsWindow

    /// <summary>
    /// プリンタ設定ViewModelクラスです。
    /// </summary>
    internal class VmPrinterSettingsWindow : ViewModel
    {

        #region メンバ

        /// <summary>
        /// プリンタ追加ボタン押下時、プリンタ追加用ダミープリンタを表示するためのPrinterItemオブジェクトです。
        /// </summary>
        private readonly PrinterItem addMessagePrinterItem = new(machineid: Resources.AddPrinterMsg, address: new IPAddress(new byte[] { 0, 0, 0, 0 }), PrinterConnectSettingsEnum.DisConnect);

        /// <summary>
        /// OKボタンの押下時にウィンドウを閉じるかどうかのフラグです。
        /// </summary>
        private bool _closeFlg = true;

        /// <summary>
        /// プリンタリストのオブジェクトコレクションです。
        /// </summary>
        private ObservableCollection<PrinterItem> _printerList = new();

        /// <summary>
        /// 選択中のプリンタです。
        /// </summary>
        private PrinterItem _selectedPrinter = null!;

        /// <summary>
        /// 選択中のプリンタのネットワーク機器名です。
        /// </summary>
        private string _selectedPrinterName = string.Empty;
        /// <summary>
        /// 選択中のプリンタのIPアドレスです。
        /// </summary>
        private string _selectedPrinterAddress = string.Empty;
        /// <summary>
        /// 選択中のプリンタのIPアドレスの第1オクテットです。
        /// </summary>
        private string _selectedPrinterAddressFirstSegment = string.Empty;
        /// <summary>
        /// 選択中のプリンタのIPアドレスの第2オクテットです。
        /// </summary>
        private string _selectedPrinterAddressSecondSegment = string.Empty;
        /// <summary>
        /// 選択中のプリンタのIPアドレスの第3オクテットです。
        /// </summary>
        private string _selectedPrinterAddressThirdSegment = string.Empty;
        /// <summary>
        /// 選択中のプリンタのIPアドレスの第4オクテットです。
        /// </summary>
        private string _selectedPrinterAddressLastSegment = string.Empty;
        /// <summary>
        /// 選択中のプリンタのバージョンです。
        /// </summary>
        private string _selectedPrinterVersion = string.Empty;
        /// <summary>
        /// 選択中のプリンタを操作可能なDLLの名称です。
        /// </summary>
        private string _selectedDllName = string.Empty;

        /// <summary>
        /// 検索で読んだ選択中のプリンタの証明書ハッシュです。
        /// </summary>
        private string _selectedCertHash = string.Empty;

        /// <summary>
        /// プリンタ接続設定のオブジェクトコレクションです。
        /// </summary>
        private ObservableCollection<StatusItem> _settingList = new();

        /// <summary>
        /// プリンタ接続設定コンボボックスのインデックスです。
        /// </summary>
        private int _selectedSettingIndex;

        /// <summary>
        /// 適用ボタンの状態です。
        /// </summary>
        private bool _isEnableApplyButton;
        /// <summary>
        /// OKボタンの状態です。
        /// </summary>
        private bool _isEnableOKButton;
        /// <summary>
        /// プリンタ検索ボタンの状態です。
        /// </summary>
        private bool _isEnableCheckButton;
        /// <summary>
        /// プリンタアドレス欄の活性化状態です。
        /// </summary>
        private bool _isEnablePrinterAddressTextBox;
        /// <summary>
        /// プリンタ接続設定コンボボックス欄の活性化状態です。
        /// </summary>
        private bool _isEnablePrinterStateComboBox;

        /// <summary>
        /// プリンタ追加ボタンの状態です。
        /// </summary>
        private bool _isEnableAddPrinterButton = true;
        /// <summary>
        /// プリンタコンボボックスのインデックスです。
        /// </summary>
        private int _selectedPrinterIndex = -1;
        /// <summary>
        /// プリンタ削除ボタンの状態です。
        /// </summary>
        private bool _isEnableDeletePrinterButton = true;

        /// <summary>
        /// プリンタ追加ボタンのツールチップです。
        /// </summary>
        private string _addPrinterButtonToolTip = string.Empty;
        /// <summary>
        /// プリンタ削除ボタンのツールチップです。
        /// </summary>
        private string _deletePrinterButtonToolTip = string.Empty;
        #endregion メンバ

        #region プロパティ

        /// <summary>
        /// View側にウィンドウを閉じさせるためのアクションです。
        /// </summary>
        public Action CloseWindow { get; set; } = null!;

        /// <summary>
        /// View側にプリンタ情報を登録するためのアクションです。
        /// </summary>
        public Action<ObservableCollection<PrinterItem>, PrinterItem> AddAction { get; set; } = null!;

        /// <summary>
        /// View側でプリンタ情報を削除するためのアクションです。
        /// </summary>
        public Action<ObservableCollection<PrinterItem>, PrinterItem> RemoveAction { get; set; } = null!;

        /// <summary>
        /// View側で現在のプリンタ情報を削除するためのアクションです。
        /// </summary>
        public Action<ObservableCollection<PrinterItem>> ClearAction { get; set; } = null!;

        /// <summary>
        /// View側にプリンタ接続設定情報を登録するためのアクションです。
        /// </summary>
        public Action<ObservableCollection<StatusItem>, StatusItem> AddSettingAction { get; set; } = null!;

        /// <summary>
        /// View側で現在のプリンタ接続設定情報を削除するためのアクションです。
        /// </summary>
        public Action<ObservableCollection<StatusItem>> ClearSettingAction { get; set; } = null!;

        /// <summary>
        /// メッセージボックスを表示します。
        /// </summary>
        public Func<string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult> ShowMessageBox { get; set; } = null!;

        /// <summary>
        /// ユーザーがPrinterListを追加中かどうか判別するためのアクションです。
        /// </summary>
        public Action AddPrinterAction { get; set; } = null!;
        #endregion プロパティ

        #region 初期化

        /// <summary>
        /// 画面の初期状態を設定します。
        /// </summary>
        public void Initialize()
        {
            // OK starts enabled so the window can be closed at once. Nothing is selected yet, so
            // Apply keeps its default of false.
            this.IsEnableOKButton = true;
            // The Add and Delete buttons are enabled only while automatic registration is off.
            // With it on, both start disabled and the add-mode branches elsewhere are never taken.
            this.IsEnableAddPrinterButton = DIContainer.EventSchedulerInstance().IsAutoRegisterEnable == false;
            this.AddPrinterButtonToolTip = Resources.AddPrinterButtonToolTip;
            this.IsEnableDeletePrinterButton = DIContainer.EventSchedulerInstance().IsAutoRegisterEnable == false;
            this.DeletePrinterButtonToolTip = Resources.DeletePrinterButtonToolTip;
            // The check button, the address segments and the setting combo stay disabled until a
            // row is selected or add mode starts.
            this.IsEnableCheckButton = false;
            this.IsEnablePrinterAddressTextBox = false;
            this.IsEnablePrinterStateComboBox = false;

            DIContainer.PrinterCommanderInstance().PrinterList.CollectionChanged += this.PrinterList_CollectionChanged;

            // Every row built here is a new PrinterItem created from a model in the commander's
            // dictionary. Later notifications only add or remove rows by MachineID on top of this
            // list.
            this.UpdatePrinterModel();
        }

        /// <summary>
        /// 登録プリンタ一覧の変更を画面のプリンタ一覧に反映します。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrinterList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add, Remove and Reset are handled. Replace and Move notifications leave the
            // rows unchanged.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Returns when an Add notification carries no new items, so the placeholder is not
                // moved in that case.
                if (e.NewItems == null)
                {
                    return;
                }

                foreach (var newItem in e.NewItems)
                {
                    // Rows are matched by MachineID, so a model whose machine ID already has a row
                    // is skipped. This stops a rebuild followed by an Add notification from
                    // listing the same printer twice.
                    if (newItem is ObservableKeyValuePair<string, PrinterModel> pair && this.PrinterList.Any(item => item.MachineID == pair.Value.MachineID) == false)
                    {
                        // The new row subscribes to the model's PropertyChanged, so later address
                        // and setting changes update it in place.
                        this.AddAction?.Invoke(this.PrinterList, new PrinterItem(pair.Value));
                    }
                }

                // 追加中のダミープリンタを一覧の末尾に移動する
                if (this.PrinterList.Contains(this.addMessagePrinterItem))
                {
                    // The placeholder is removed and added again to put it last. In add mode the
                    // SelectedPrinter setter accepts only the last row, so it must be at the end
                    // before it is selected again below.
                    this.RemoveAction?.Invoke(this.PrinterList, this.addMessagePrinterItem);
                    this.AddAction?.Invoke(this.PrinterList, this.addMessagePrinterItem);
                    this.SelectedPrinter = this.addMessagePrinterItem;
                    return;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // A Remove notification without old items changes nothing.
                if (e.OldItems == null)
                {
                    return;
                }

                foreach (var oldItem in e.OldItems)
                {
                    if (oldItem is ObservableKeyValuePair<string, PrinterModel> pair)
                    {
                        // The row is looked up by machine ID in the backing list. A removed model
                        // that never had a row is ignored.
                        var target = this._printerList.Where(item => item.MachineID == pair.Value.MachineID).FirstOrDefault();
                        if (target != null)
                        {
                            this.RemoveAction?.Invoke(this.PrinterList, target);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A Reset notification carries no item lists, so the whole list is rebuilt from
                // the dictionary.
                this.UpdatePrinterModel();
            }
        }

        /// <summary>
        /// 登録プリンタ一覧から画面のプリンタ一覧を作り直します。
        /// </summary>
        private void UpdatePrinterModel()
        {
            // Each rebuild clears the collection through ClearAction and refills it with new
            // PrinterItem objects. For this reason, callers find a row again by MachineID instead
            // of reusing an object they held before.
            this.ClearAction?.Invoke(this._printerList);

            // Rows follow the enumeration order of the commander's collection. Each entry's Value
            // is the PrinterModel that the row wraps.
            foreach (var printer in DIContainer.PrinterCommanderInstance().PrinterList)
            {
                this.AddAction?.Invoke(this._printerList, new PrinterItem(printer.Value));
            }

            // The collection field keeps the same instance, so this notification is raised
            // explicitly to make bindings read it again.
            this.RaisePropertyChanged("PrinterList");
        }

        /// <summary>
        /// 接続設定に応じて、選択可能な接続設定の一覧を更新します。
        /// </summary>
        /// <param name="connection">現在の接続設定</param>
        private void UpdateSelectItem(PrinterConnectSettingsEnum connection)
        {
            // The combo offers only the settings that SettableConnectionSettings allows from the
            // current one. For example, ViewOnly yields ViewOnly and Registered, while Registered
            // yields only Registered.
            this.ClearSettingAction?.Invoke(this._settingList);

            // The dictionary indexer needs the setting as a key. All seven settings used in this
            // class are listed in both tables.
            foreach (var setting in SettableConnectionSettings[connection])
            {
                // The shared StatusItem objects from SettingDatas are added, so every refresh puts
                // the same instances back into the combo.
                this.AddSettingAction?.Invoke(this._settingList, SettingDatas[setting]);
            }

            this.RaisePropertyChanged("SettingList");
            // Index 0 is always the current setting, because each entry in
            // SettableConnectionSettings starts with its own key. A refresh therefore resets the
            // combo to "no change".
            this.SelectedSettingIndex = 0;
        }

        #endregion 初期化

        #region コマンド

        #region SystemCommand

        /// <summary>
        /// <see cref="DelegateCommand{Object}"/>
        /// </summary>
        private DelegateCommand<object>? _systemCommand;
        /// <summary>
        /// <see cref="DelegateCommand.DelegateCommand(Action)"/>
        /// </summary>
        public DelegateCommand<object> SystemCommand
        {
            get
            {
                // The command is created on first read, and every later read returns the same
                // instance.
                if (_systemCommand == null)
                {
                    _systemCommand = new(SystemCommandExecute);
                }
                return _systemCommand;
            }
        }
        /// <summary>
        /// windowを閉じます。
        /// </summary>
        /// <param name="x"></param>
        private void SystemCommandExecute(object x)
        {
            // Only the string parameter "close" closes the window. Any other parameter, or a value
            // that is not a string, does nothing.
            if (x is string obj && obj.Equals("close"))
            {
                // NOTE: View側のcloseイベントを呼ぶことでウィジェットを閉じる処理を入れている。
                this.CloseWindow?.Invoke();
            }
        }

        #endregion SystemCommand

        #region CheckPrinterCommand

        /// <summary>
        /// <see cref="DelegateCommand"/>
        /// </summary>
        private DelegateCommand? _checkPrinter;
        /// <summary>
        /// <see cref="DelegateCommand.DelegateCommand(Action)"/>
        /// </summary>
        public DelegateCommand CheckPrinterCommand
        {
            get
            {
                if (_checkPrinter == null)
                {
                    // CheckPrinterAsync is async void, so the probe finishes after this command
                    // invocation returns.
                    _checkPrinter = new(() =>
                    {
                        CheckPrinterAsync();
                    });
                }
                return _checkPrinter;
            }
        }
        /// <summary>
        /// 指定したプリンタのデータを取得します。
        /// </summary>
        private async void CheckPrinterAsync()
        {
            // OK and Apply are disabled before any check. Every failure return below leaves them
            // disabled, and only the success paths turn them back on.
            this.IsEnableOKButton = false;
            this.IsEnableApplyButton = false;

            IPAddress ipAddress;
            try
            {
                // The address comes from the four segment fields joined with dots, so the user's
                // edits are what gets parsed. Text that Parse rejects, such as a letter in a
                // segment, takes the catch branch.
                ipAddress = IPAddress.Parse(this.SelectedPrinterAddress);
            }
            catch (Exception)
            {
                // The name field doubles as the status text, and the combo is reduced to the
                // single Unknown entry.
                this.SelectedPrinterName = Resources.InvalidIPAddress;
                this.UpdateSelectItem(PrinterConnectSettingsEnum.Unknown);
                return;
            }

            // On success the call returns the device name, version and DLL name, which are used
            // below. A null output is stored as an empty string.
            var found = await DIContainer.DLLManagerInstance().EVLEBEXSearch(ipAddress);
            string? name = (string?)found["machineid"], version = (string?)found["version"], dllName = (string?)found["dllname"];
            // The certificate hash the search read, stored at registration for the TLS check.
            this._selectedCertHash = (string?)found["certhash"] ?? string.Empty;
            if ((bool?)found["result"] != true)
            {
                this.SelectedPrinterName = Resources.PrinterNotFound;
                this.UpdateSelectItem(PrinterConnectSettingsEnum.Unknown);
                this.IsEnableApplyButton = false;
                return;
            }

            // This is the add-mode test: automatic registration is off and AddPrinterPressed has
            // disabled the Add button. Otherwise the probe verifies that the selected printer
            // still answers at the typed address.
            if ((DIContainer.EventSchedulerInstance().IsAutoRegisterEnable == false) && (this.IsEnableAddPrinterButton == false))
            {
                // The probed name replaces the placeholder's text and is the key used in the
                // lookup below and later in RegisterPrinter.
                this.SelectedPrinterName = name ?? string.Empty;
                this.SelectedPrinterVersion = version ?? string.Empty;
                this.SelectedDllName = dllName ?? string.Empty;

                // For a name not yet registered, Registered becomes the only combo entry and OK
                // and Apply are enabled. ApplyPressed then goes to RegisterPrinter.
                if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(this.SelectedPrinterName) == false)
                {
                    // The combo is filled directly here, not through ClearSettingAction and
                    // AddSettingAction as UpdateSelectItem does.
                    this._settingList.Clear();
                    this._settingList.Add(SettingDatas[PrinterConnectSettingsEnum.Connect]);
                    this.RaisePropertyChanged("SettingList");
                    this.SelectedSettingIndex = 0;
                    this.IsEnableOKButton = true;
                    this.IsEnableApplyButton = true;
                    return;
                }

                // The probed device is already registered. After the warning, add mode ends
                // because Add is enabled again, and the existing printer's row is selected.
                _ = this.ShowMessageBox?.Invoke(Resources.RegisteredPrinterMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                this.IsEnableAddPrinterButton = true;
                this.IsEnableOKButton = true;
                this.IsEnableApplyButton = true;
                // The list is rebuilt before the lookup below, so the index is taken from the
                // current row objects.
                this.UpdatePrinterModel();
                // The row is found by comparing each row's MachineID with the probed name. First
                // requires a matching row to exist.
                this.SelectedPrinterIndex = this.PrinterList.IndexOf(this.PrinterList.Where(item => item.MachineID == this.SelectedPrinterName).First());
                return;
            }
            else
            {
                // Outside add mode, the device that answers must be the selected printer, whose
                // name field holds its machine ID. A different device at that address keeps OK and
                // Apply disabled, so the address cannot be applied.
                if (this.SelectedPrinterName.Equals(name) == false)
                {
                    _ = this.ShowMessageBox?.Invoke(Resources.RegisteredPrinterMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.IsEnableOKButton = false;
                    this.IsEnableApplyButton = false;
                    return;
                }
                else
                {
                    // Assigning SelectedPrinter runs its setter, which fills the fields again and
                    // turns Apply off. The two lines after the index are what turn OK and Apply
                    // back on. The setter keeps the typed segments when the row's address equals
                    // the last value stored by the address setter.
                    this.SelectedPrinter = this.PrinterList.Where(item => item.MachineID == this.SelectedPrinterName).First();
                    this.SelectedPrinterIndex = this.PrinterList.IndexOf(this.SelectedPrinter);
                    this.IsEnableOKButton = true;
                    this.IsEnableApplyButton = true;
                }
            }
        }
        #endregion CheckPrinterCommand

        #region CancelCommand

        /// <summary>
        /// <see cref="DelegateCommand"/>
        /// </summary>
        private DelegateCommand? _cancelCommand;
        /// <summary>
        /// <see cref="DelegateCommand.DelegateCommand(Action)"/>
        /// </summary>
        public DelegateCommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // This command is created on first read and returns the same instance
                    // afterwards.
                    _cancelCommand = new(CancelPressed);
                }
                return _cancelCommand;
            }
        }
        /// <summary>
        /// キャンセルボタンを押したときのイベントです。
        /// </summary>
        private void CancelPressed()
        {
            // NOTE: View側のcloseイベントを呼ぶことでウィジェットを閉じる処理を入れている。
            this.CloseWindow?.Invoke();
        }
        #endregion CancelCommand

        #region ApplyCommand

        /// <summary>
        /// <see cref="DelegateCommand"/>
        /// </summary>
        private DelegateCommand? _applyCommand;
        /// <summary>
        /// <see cref="DelegateCommand.DelegateCommand(Action)"/>
        /// </summary>
        public DelegateCommand ApplyCommand
        {
            get
            {
                if (_applyCommand == null)
                {
                    // The handler awaits ApplyPressed and then restores the list selection.
                    // Rebuilds during the apply replace the row objects, so the selection is found
                    // again by name.
                    _applyCommand = new(async () =>
                    {
                        await ApplyPressed();

                        // リストの選択が押下前と押下後で保持できていない（OK/Applyボタンが効かない）問題を対応するための処理
                        if (this.PrinterList.Count != 0)
                        {
                            // The index is only computed when the list has rows. An empty list
                            // leaves the selection as it is.
                            int index = 0;

                            try
                            {
                                // The selected row is found by name among the current rows. If no
                                // row carries that name, for example after the name field was
                                // cleared, First throws and the last row is used instead.
                                index = this.PrinterList.IndexOf(this.PrinterList.Where(item => item.MachineID == this.SelectedPrinterName).First());
                            }
                            catch (Exception)
                            {
                                index = this.PrinterList.Count - 1;
                            }

                            // The selection is restored only when a printer had been selected.
                            // With no selection, the computed index is discarded.
                            if (this.SelectedPrinter != null)
                            {
                                // The index is assigned on a thread-pool task after a 1 ms delay,
                                // so it runs after this command handler has returned.
                                _ = Task.Run(async () =>
                                {
                                    await Task.Delay(1);
                                    this.SelectedPrinterIndex = index;
                                });
                            }
                        }
                    });
                }
                return _applyCommand;
            }
        }

        /// <summary>
        /// <see cref="_isAppling"/>
        /// </summary>
        private bool _isAppling = false;

        /// <summary>
        /// 適用ボタンを押した際の処理です。
        /// </summary>
        private async Task ApplyPressed()
        {
            // This flag blocks re-entry. A second Apply or OK arriving while the first call is
            // awaiting returns at once. The finally block clears the flag on every exit, including
            // the early return after a refused confirmation.
            if (_isAppling == true)
            {
                return;
            }

            try
            {
                _isAppling = true;

                // In add mode the typed printer is registered or moved. Otherwise the selected
                // printer's address and connection setting are edited.
                if ((DIContainer.EventSchedulerInstance().IsAutoRegisterEnable == false) && (this.IsEnableAddPrinterButton == false))
                {
                    await RegisterPrinter();
                }
                else
                {
                    // Taking over a ViewOnly printer asks for confirmation before any address is
                    // cleared. Answering No keeps the window open when OK started this apply.
                    // Returning from inside the try skips the last line of the method, so Apply
                    // stays enabled and the user can try again.
                    if (DIContainer.PrinterCommanderInstance().PrinterList.TryGetValue(this.SelectedPrinter.MachineID, out var selected) &&
                        selected.ConnectionSettings == PrinterConnectSettingsEnum.ViewOnly &&
                        this._settingList[this.SelectedSettingIndex].PrinterConnectSettings == PrinterConnectSettingsEnum.Connect &&
                        this.ShowMessageBox?.Invoke(string.Format(Resources.ChangeStatus, this.SelectedPrinterName), Resources.ChangeStatusWarningDialog, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        this._closeFlg = false;

                        return;
                    }

                    // A single pass over the registered printers does two things. Any other printer
                    // that holds the typed address is cleared to an all-zero address. The selected
                    // printer then receives the typed address and any setting change.
                    foreach (var printer in DIContainer.PrinterCommanderInstance().PrinterList.ToList())
                    {
                        if (printer.Value.GetPort().ToString()?.Equals(this.SelectedPrinterAddress) == true &&
                            printer.Value.MachineID != this.SelectedPrinter.MachineID)
                        {
                            printer.Value.SetPort(new IPAddress(new byte[] { 0, 0, 0, 0 }));

                            // A printer that is currently connected keeps its status, and any
                            // other printer whose address was cleared is set to Unknown.
                            if (printer.Value.ConnectionStatus != PrinterConnectStatusEnum.Connected)
                            {
                                printer.Value.ConnectionStatus = PrinterConnectStatusEnum.Unknown;
                            }
                        }

                        // The selected printer is identified by the MachineID of SelectedPrinter,
                        // not by the name field.
                        if (printer.Value.MachineID == this.SelectedPrinter.MachineID)
                        {
                            // 不正なアドレスだったらexceptionが飛んできて抜ける
                            try
                            {
                                printer.Value.SetPort(IPAddress.Parse(this.SelectedPrinterAddress));
                            }
                            catch (Exception)
                            {
                                printer.Value.SetPort(new IPAddress(new byte[] { 0, 0, 0, 0 }));
                            }

                            // The printer's current setting selects the path, and the target comes
                            // from the combo entry at SelectedSettingIndex. Loading always
                            // requests Registered. ViewOnly moves to Registered once confirmed
                            // above. Detached moves to Registered without asking. Every other
                            // setting only gets the address change.
                            switch (printer.Value.ConnectionSettings)
                            {
                                case PrinterConnectSettingsEnum.Loading:
                                    await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printer.Value, PrinterConnectSettingsEnum.Connect, true, false);
                                    break;
                                case PrinterConnectSettingsEnum.ViewOnly:
                                    // SelectedSettingIndex must lie inside the combo list.
                                    // UpdateSelectItem resets it to 0 after each refill.
                                    if (this._settingList[this.SelectedSettingIndex].PrinterConnectSettings == PrinterConnectSettingsEnum.Connect)
                                    {
                                        // Only the ViewOnly path passes true as the last argument
                                        // of the change request. The other requests in this class
                                        // pass false.
                                        await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printer.Value, PrinterConnectSettingsEnum.Connect, true, true);
                                    }
                                    break;
                                case PrinterConnectSettingsEnum.Detached:
                                    if (this._settingList[this.SelectedSettingIndex].PrinterConnectSettings == PrinterConnectSettingsEnum.Connect)
                                    {
                                        await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printer.Value, PrinterConnectSettingsEnum.Connect, true, false);
                                    }
                                    break;
                                default:
                                    break;
                            }

                            // The combo is refilled from the model's setting as it stands after
                            // the request. For example, if the printer now reports Registered, the
                            // combo offers only Registered.
                            UpdateSelectItem(printer.Value.ConnectionSettings);

                            // The loop goes on so that later printers holding the address are also cleared.
                            continue;
                        }
                    }
                }
            }
            catch (Exception)
            {
                _ = this.ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                this._closeFlg = false;
                return;
            }
            finally
            {
                // The flag is cleared whether the apply finished, threw or returned early.
                _isAppling = false;
            }

            // This line runs after normal completion. It does not run after an exception or after
            // the ViewOnly refusal returns.
            this.IsEnableApplyButton = false;
        }
        #endregion ApplyCommand

        #region OKCommand

        /// <summary>
        /// <see cref="DelegateCommand"/>
        /// </summary>
        private DelegateCommand? _okCommand;
        /// <summary>
        /// <see cref="DelegateCommand.DelegateCommand(Action)"/>
        /// </summary>
        public DelegateCommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    // The command is created on first read, and its handler awaits OKPressed.
                    _okCommand = new(async () =>
                    {
                        await OKPressed();
                    });
                }
                return _okCommand;
            }
        }
        /// <summary>
        /// OKボタンを押した際の処理です。
        /// </summary>
        private async Task OKPressed()
        {
            // A pending change, signalled by Apply being enabled, is applied first. _closeFlg is
            // reset before that, so only a refusal or failure during this apply keeps the window open.
            _closeFlg = true;
            if (this.IsEnableApplyButton)
            {
                await this.ApplyPressed();
            }

            // The window closes unless the flag has been set to false.
            if (_closeFlg)
            {
                // NOTE: View側のcloseイベントを呼ぶことでウィジェットを閉じる処理を入れている。
                this.CloseWindow?.Invoke();
            }
        }

        #endregion OKCommand

        /// <summary>
        /// Called from ApplyPressed in add mode. Using the probed name, version and typed address,
        /// it either moves an already registered printer to the new address or registers a new one.
        /// It ends add mode on success and stays in add mode on failure.
        /// </summary>
        private async Task RegisterPrinter()
        {
            // Name, version and address must all be non-empty. The version is filled only by a
            // successful probe in CheckPrinterAsync. If any is empty, a failure message is shown
            // and Add stays disabled, so add mode continues.
            if (string.IsNullOrEmpty(this.SelectedPrinterName) == false && string.IsNullOrEmpty(this.SelectedPrinterVersion) == false && string.IsNullOrEmpty(this.SelectedPrinterAddress) == false)
            {
                // Parse throws on text it rejects. The exception leaves this method and is
                // reported by the catch in ApplyPressed.
                var ipAddress = IPAddress.Parse(this.SelectedPrinterAddress);

                foreach (var printer in DIContainer.PrinterCommanderInstance().PrinterList)
                {
                    // Any other registered printer already at this address is cleared to an
                    // all-zero address. IPAddress equality compares the address values, not the
                    // object references.
                    if (object.Equals(printer.Value.GetPort(), ipAddress) == true && object.Equals(printer.Key, this.SelectedPrinterName) == false)
                    {
                        printer.Value.SetPort(new IPAddress(new byte[] { 0, 0, 0, 0 }));

                        // A connected printer keeps its status, and any other printer whose
                        // address was cleared becomes Unknown.
                        if (printer.Value.ConnectionStatus != PrinterConnectStatusEnum.Connected)
                        {
                            printer.Value.ConnectionStatus = PrinterConnectStatusEnum.Unknown;
                        }
                    }
                }

                // The list is rebuilt so that the cleared addresses appear in the rows.
                this.UpdatePrinterModel();

                // A name that is already registered means a move: only the address of the existing
                // model changes.
                if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(this.SelectedPrinterName))
                {
                    var info = DIContainer.PrinterCommanderInstance().PrinterList[this.SelectedPrinterName];

                    // The move only happens when the address differs. The same address just ends
                    // add mode.
                    if (object.Equals(info.GetPort(), ipAddress) == false)
                    {
                        // Add is enabled again before SetPort is called, so add mode has already
                        // ended even if SetPort fails.
                        this.IsEnableAddPrinterButton = true;
                        // When SetPort reports false, the method returns without rebuilding the
                        // list or requesting a setting change.
                        if (info.SetPort(ipAddress) == false)
                        {
                            return;
                        }

                        this.UpdatePrinterModel();

                        // Registered is requested only for a printer that is not currently
                        // connected.
                        if (info.ConnectionStatus != PrinterConnectStatusEnum.Connected)
                        {
                            await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(info, PrinterConnectSettingsEnum.Connect, true, false);
                        }
                    }
                    else
                    {
                        this.IsEnableAddPrinterButton = true;
                    }
                }
                else
                {
                    // For a new name, the combo shows Loading while the registration is awaited.
                    this.UpdateSelectItem(PrinterConnectSettingsEnum.Loading);

                    // On success, the placeholder row is removed from the list directly rather
                    // than through RemoveAction. The new model is then fetched by name, set to
                    // Registered, and the list is rebuilt.
                    if (await DIContainer.PrinterCommanderInstance().RegisterPrinter(this.SelectedPrinterName, this.SelectedPrinterVersion, ipAddress, this.SelectedDllName, this._selectedCertHash))
                    {
                        this._printerList.Remove(this.addMessagePrinterItem);

                        var printer = DIContainer.PrinterCommanderInstance().PrinterList[this.SelectedPrinterName];
                        await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(printer, PrinterConnectSettingsEnum.Connect, true, false);
                        this.UpdatePrinterModel();
                    }
                    else
                    {
                        // If registration fails, the combo shows Unregistered, a warning is shown
                        // and the Add button stays disabled, so add mode continues.
                        this.UpdateSelectItem(PrinterConnectSettingsEnum.DisConnect);
                        _ = this.ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                        this.IsEnableAddPrinterButton = false;
                        return;
                    }
                }
            }
            else
            {
                _ = this.ShowMessageBox?.Invoke(Resources.FailedPrinterRegistrationMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                this.IsEnableAddPrinterButton = false;
                return;
            }
            // Reached on every success path. Enabling Add ends add mode for ApplyPressed,
            // CheckPrinterAsync, the SelectedPrinter setter and DeletePrinterPressed.
            this.IsEnableAddPrinterButton = true;
        }

        #region AddPrinterCommand

        /// <summary>
        /// <see cref="DelegateCommand"/>
        /// </summary>
        private DelegateCommand? _addPrinterCommand;
        /// <summary>
        /// <see cref="DelegateCommand.DelegateCommand(Action)"/>
        /// </summary>
        public DelegateCommand AddPrinterCommand
        {
            get
            {
                if (_addPrinterCommand == null)
                {
                    _addPrinterCommand = new(AddPrinterPressed);
                }
                return _addPrinterCommand;
            }
        }
        /// <summary>
        /// プリンタ追加ボタンを押した際の処理です。
        /// </summary>
        private void AddPrinterPressed()
        {
            // The placeholder is appended as the last row and selected through the index. In add
            // mode the SelectedPrinter setter accepts only the last row.
            this.PrinterList.Add(this.addMessagePrinterItem);
            this.SelectedPrinterIndex = PrinterList.Count - 1;

            // Disabling Add starts add mode. Probe and apply take the registration branches, other
            // rows cannot be selected and delete is refused. OK and Apply stay disabled until a
            // probe finds an unregistered device.
            this.IsEnableAddPrinterButton = false;
            this.IsEnableApplyButton = false;
            this.IsEnableOKButton = false;
            // The check button, the address segments and the combo are enabled so the new
            // printer's address can be typed and probed.
            this.IsEnableCheckButton = true;
            this.IsEnablePrinterAddressTextBox = true;
            this.IsEnablePrinterStateComboBox = true;

            this.AddPrinterAction?.Invoke();
        }
        #endregion AddPrinterCommand

        #region DeletePrinterCommand

        /// <summary>
        /// <see cref="DelegateCommand"/>
        /// </summary>
        private DelegateCommand? _deletePrinterCommand;
        /// <summary>
        /// <see cref="DelegateCommand.DelegateCommand(Action)"/>
        /// </summary>
        public DelegateCommand DeletePrinterCommand
        {
            get
            {
                if (_deletePrinterCommand == null)
                {
                    _deletePrinterCommand = new(DeletePrinterPressed);
                }
                return _deletePrinterCommand;
            }
        }
        /// <summary>
        /// プリンタ削除ボタンを押した際の処理です。
        /// </summary>
        private async void DeletePrinterPressed()
        {
            // Delete is refused in add mode, which is the state where the Add button is disabled.
            if (this.IsEnableAddPrinterButton == false)
            {
                _ = this.ShowMessageBox?.Invoke(Resources.UneditablePrinterMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // After a delete, UpdateNotSelectedPrinter empties the name but leaves SelectedPrinter
            // set. A second delete without choosing a row again therefore shows the "no printer
            // selected" message.
            if (this.SelectedPrinter == null || string.IsNullOrEmpty(this.SelectedPrinterName))
            {
                _ = this.ShowMessageBox?.Invoke(Resources.PrinterUnselectMsg, Resources.RemovePrinter, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The question shown to the user is the printer name followed by the resource text.
            if (this.ShowMessageBox?.Invoke((this.SelectedPrinterName + Resources.AskRemovingPrinter), Resources.RemovePrinter, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // The printer is unregistered by name. The row is not removed here; removing it is
                // left to PrinterList_CollectionChanged.
                await DIContainer.PrinterCommanderInstance().UnRegisterPrinter(this.SelectedPrinterName);
                // The detail fields are emptied and the controls disabled after the printer is
                // unregistered.
                UpdateNotSelectedPrinter();
            }
        }
        #endregion DeletePrinterCommand


        #endregion コマンド

        #region バインディング

        #region プリンタ一覧コンボボックス関係

        /// <summary>
        /// プリンタ一覧のオブジェクトコレクションを取得・設定します。
        /// </summary>
        public ObservableCollection<PrinterItem> PrinterList
        {
            get
            {
                return this._printerList;
            }

            set
            {
                // The setter replaces the whole collection. UpdatePrinterModel and the
                // notification handler work on whatever collection the field holds.
                this._printerList = value;
                this.RaisePropertyChanged("PrinterList");
            }
        }

        /// <summary>
        /// プリンタ一覧の選択状態を取得・設定します。
        /// </summary>
        public PrinterItem SelectedPrinter
        {
            get
            {
                return this._selectedPrinter;
            }

            set
            {
                // A null value is ignored, so the previous selection and its fields stay in place.
                if (value != null)
                {
                    // プリンタ追加中は追加用ダミープリンタ以外を選択させない
                    if ((DIContainer.EventSchedulerInstance().IsAutoRegisterEnable == false) && (this.IsEnableAddPrinterButton == false) && (value.MachineID != this.PrinterList[this.PrinterList.Count - 1].MachineID))
                    {
                        // In add mode, choosing any row except the last one shows a warning and is
                        // undone.
                        _ = this.ShowMessageBox?.Invoke(Resources.UneditablePrinterMsg, Resources.PrinterRegistration, MessageBoxButton.OK, MessageBoxImage.Warning);
                        // The placeholder is selected again after a 1 ms delay on a thread-pool
                        // task, so the reset runs after this setter has returned. The backing
                        // field still holds the previous selection.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(1);
                            this.SelectedPrinterIndex = this.PrinterList.Count - 1;
                        });
                        return;
                    }

                    this._selectedPrinter = value;
                    // Rows from both PrinterItem constructors store the machine ID as their Name,
                    // so the name field holds the machine ID.
                    this.SelectedPrinterName = value.Name;
                    this.SelectedPrinterAddress = value.Address;
                    // This line must come after the address assignment, because that setter
                    // disables OK and this line enables it again.
                    this.IsEnableOKButton = true;
                    this.IsEnableApplyButton = false;
                    this.IsEnableCheckButton = true;
                    this.IsEnablePrinterAddressTextBox = true;
                    this.IsEnablePrinterStateComboBox = true;
                    // The combo is refilled from the row's setting, and its index is reset to the
                    // current setting.
                    this.UpdateSelectItem(value.Connection);
                    this.RaisePropertyChanged("SelectedPrinter");
                }
            }
        }

        /// <summary>
        /// プリンタ情報の情報を更新します。
        /// </summary>
        private void UpdateNotSelectedPrinter()
        {
            // Clears the detail fields and disables editing, but leaves SelectedPrinter set.
            // DeletePrinterPressed treats the empty name as "nothing selected".
            this.SelectedPrinterName = string.Empty;
            this.SelectedPrinterAddressFirstSegment = string.Empty;
            this.SelectedPrinterAddressSecondSegment = string.Empty;
            this.SelectedPrinterAddressThirdSegment = string.Empty;
            this.SelectedPrinterAddressLastSegment = string.Empty;
            this.IsEnablePrinterAddressTextBox = false;
            // The combo is emptied directly, and the change is raised so the binding reads the
            // list again.
            this._settingList.Clear();
            this.RaisePropertyChanged("SettingList");
            this.IsEnablePrinterStateComboBox = false;
            this.IsEnableCheckButton = false;
            this.IsEnableApplyButton = false;
            // OK stays enabled so the window can still be closed.
            this.IsEnableOKButton = true;
        }


        #endregion プリンタ一覧コンボボックス関係

        #region プリンタ名欄

        /// <summary>
        /// プリンタ名欄を取得・設定します。
        /// </summary>
        public string SelectedPrinterName
        {
            get
            {
                return _selectedPrinterName;
            }

            set
            {
                // No equality check is made, so every assignment raises a change notification,
                // even when the value is unchanged.
                this._selectedPrinterName = value;
                this.RaisePropertyChanged("SelectedPrinterName");
            }
        }

        #endregion プリンタ名欄

        #region プリンタアドレス欄

        /// <summary>
        /// プリンタアドレス欄を取得・設定します。
        /// </summary>
        public string SelectedPrinterAddress
        {
            get
            {
                return $"{this.SelectedPrinterAddressFirstSegment}.{this.SelectedPrinterAddressSecondSegment}.{this.SelectedPrinterAddressThirdSegment}.{this.SelectedPrinterAddressLastSegment}";
            }

            set
            {
                // The assignment is compared with the last value stored here, not with the current
                // segments.
                if (value != this._selectedPrinterAddress)
                {
                    this._selectedPrinterAddress = value;

                    // Only text that TryParse accepts is split into segments. For any other text
                    // the segments keep their values while the stored field takes the new text.
                    if (IPAddress.TryParse(value, out var address))
                    {
                        var segments = address.ToString().Split(".");
                        this.SelectedPrinterAddressFirstSegment = segments[0];
                        this.SelectedPrinterAddressSecondSegment = segments[1];
                        this.SelectedPrinterAddressThirdSegment = segments[2];
                        this.SelectedPrinterAddressLastSegment = segments[3];
                    }

                    // Any change of address disables OK and Apply, so the new address must be
                    // probed before it can be applied.
                    this.IsEnableApplyButton = false;
                    this.IsEnableOKButton = false;
                    this.RaisePropertyChanged("SelectedPrinterAddress");
                }
            }
        }

        #region IPアドレス１オクテット目欄

        /// <summary>
        /// プリンタのIPアドレス１オクテット目欄を取得・設定します。
        /// </summary>
        public string SelectedPrinterAddressFirstSegment
        {
            get
            {
                return _selectedPrinterAddressFirstSegment;
            }

            set
            {
                // Nothing happens when the first segment is unchanged. A real edit disables OK and
                // Apply until the next successful probe.
                if (value != this._selectedPrinterAddressFirstSegment)
                {
                    this._selectedPrinterAddressFirstSegment = value;
                    this.IsEnableApplyButton = false;
                    this.IsEnableOKButton = false;
                    this.RaisePropertyChanged("SelectedPrinterAddressFirstSegment");
                }
            }
        }

        #endregion IPアドレス１オクテット目欄

        #region IPアドレス２オクテット目欄

        /// <summary>
        /// プリンタのIPアドレス２オクテット目欄を取得・設定します。
        /// </summary>
        public string SelectedPrinterAddressSecondSegment
        {
            get
            {
                return _selectedPrinterAddressSecondSegment;
            }

            set
            {
                // The second segment follows the same rule: a real change disables OK and Apply.
                if (value != this._selectedPrinterAddressSecondSegment)
                {
                    this._selectedPrinterAddressSecondSegment = value;
                    this.IsEnableApplyButton = false;
                    this.IsEnableOKButton = false;
                    this.RaisePropertyChanged("SelectedPrinterAddressSecondSegment");
                }
            }
        }

        #endregion IPアドレス２オクテット目欄

        #region IPアドレス３オクテット目欄

        /// <summary>
        /// プリンタのIPアドレス３オクテット目欄を取得・設定します。
        /// </summary>
        public string SelectedPrinterAddressThirdSegment
        {
            get
            {
                return _selectedPrinterAddressThirdSegment;
            }

            set
            {
                // The third segment follows the same rule: a real change disables OK and Apply.
                if (value != this._selectedPrinterAddressThirdSegment)
                {
                    this._selectedPrinterAddressThirdSegment = value;
                    this.IsEnableApplyButton = false;
                    this.IsEnableOKButton = false;
                    this.RaisePropertyChanged("SelectedPrinterAddressThirdSegment");
                }
            }
        }

        #endregion IPアドレス３オクテット目欄

        #region IPアドレス４オクテット目欄

        /// <summary>
        /// プリンタのIPアドレス４オクテット目欄を取得・設定します。
        /// </summary>
        public string SelectedPrinterAddressLastSegment
        {
            get
            {
                return _selectedPrinterAddressLastSegment;
            }

            set
            {
                // The last segment follows the same rule: a real change disables OK and Apply.
                if (value != this._selectedPrinterAddressLastSegment)
                {
                    this._selectedPrinterAddressLastSegment = value;
                    this.IsEnableApplyButton = false;
                    this.IsEnableOKButton = false;
                    this.RaisePropertyChanged("SelectedPrinterAddressLastSegment");
                }
            }
        }

        #endregion IPアドレス４オクテット目欄

        #endregion プリンタアドレス欄

        #region バージョン欄

        /// <summary>
        /// プリンタのバージョンを取得・設定します。
        /// </summary>
        public string SelectedPrinterVersion
        {
            get
            {
                return _selectedPrinterVersion;
            }

            set
            {
                // The version is only set by a probe. RegisterPrinter requires it to be non-empty.
                this._selectedPrinterVersion = value;
                this.RaisePropertyChanged("SelectedPrinterVersion");
            }
        }

        #endregion バージョン欄

        #region DLL名欄

        /// <summary>
        /// プリンタのDLL名欄を取得・設定します。
        /// </summary>
        public string SelectedDllName
        {
            get
            {
                return _selectedDllName;
            }

            set
            {
                // The DLL name is only set by a probe and is passed unchanged to the registration
                // call.
                this._selectedDllName = value;
                this.RaisePropertyChanged("SelectedDllName");
            }
        }

        #endregion DLL名欄

        #region Status設定関係

        /// <summary>
        /// プリンタ接続設定のオブジェクトコレクションを取得・設定します。
        /// </summary>
        public ObservableCollection<StatusItem> SettingList
        {
            get
            {
                return this._settingList;
            }

            set
            {
                // Replacing the collection notifies the binding. UpdateSelectItem and the probe
                // fill the same field.
                this._settingList = value;
                this.RaisePropertyChanged("SettingList");
            }
        }

        /// <summary>
        /// プリンタ接続設定ののコンボボックス欄の選択状態を取得・設定します。
        /// </summary>
        public int SelectedSettingIndex
        {
            get
            {
                return this._selectedSettingIndex;
            }

            set
            {
                // No equality check is made, so resetting the index to 0 always notifies the
                // combo.
                this._selectedSettingIndex = value;
                this.RaisePropertyChanged("SelectedSettingIndex");
            }
        }

        #endregion Status設定関係

        #region OK/Applyボタン関係

        /// <summary>
        /// 適用ボタンの状態を取得・設定します。
        /// </summary>
        public bool IsEnableApplyButton
        {
            get
            {
                return this._isEnableApplyButton;
            }

            set
            {
                // OKPressed reads this flag to decide whether to apply before closing.
                this._isEnableApplyButton = value;
                this.RaisePropertyChanged("IsEnableApplyButton");
            }
        }

        /// <summary>
        /// OKボタンの状態を取得・設定します。
        /// </summary>
        public bool IsEnableOKButton
        {
            get
            {
                return this._isEnableOKButton;
            }

            set
            {
                // The probe, selection, address edits, add mode and clearing all turn this flag on
                // or off.
                this._isEnableOKButton = value;
                this.RaisePropertyChanged("IsEnableOKButton");
            }
        }
        #endregion OK/Applyボタン関係

        #region プリンタ追加ボタン関係

        /// <summary>
        /// プリンタ追加ボタンの状態を取得・設定します。
        /// </summary>
        public bool IsEnableAddPrinterButton
        {
            get
            {
                return this._isEnableAddPrinterButton;
            }

            set
            {
                // Besides the button state, this flag marks add mode: false while automatic
                // registration is off means a printer is being added.
                this._isEnableAddPrinterButton = value;
                this.RaisePropertyChanged("IsEnableAddPrinterButton");
            }
        }

        /// <summary>
        /// プリンタコンボボックスのインデックスを取得・設定します。
        /// </summary>
        public int SelectedPrinterIndex
        {
            get
            {
                return this._selectedPrinterIndex;
            }

            set
            {
                // No range check is made. The initial value is -1, and the value is also assigned
                // from thread-pool tasks in ApplyCommand and the SelectedPrinter setter.
                this._selectedPrinterIndex = value;
                this.RaisePropertyChanged("SelectedPrinterIndex");
            }
        }
        #endregion プリンタ追加ボタン関係

        #region プリンタ検索ボタン関係

        /// <summary>
        /// プリンタ検索ボタンの状態を取得・設定します。
        /// </summary>
        public bool IsEnableCheckButton
        {
            get
            {
                return this._isEnableCheckButton;
            }

            set
            {
                // The check button is enabled by a selection or by add mode, and disabled by
                // UpdateNotSelectedPrinter.
                this._isEnableCheckButton = value;
                this.RaisePropertyChanged("IsEnableCheckButton");
            }
        }

        #endregion プリンタ検索ボタン関係

        #region ネットワーク機器名欄の活性化状態

        /// <summary>
        /// ネットワーク機器名欄の活性化状態を取得・設定します。
        /// </summary>
        public bool IsEnablePrinterAddressTextBox
        {
            get
            {
                return this._isEnablePrinterAddressTextBox;
            }

            set
            {
                // The address segments are enabled by a selection or by add mode, and disabled
                // when the detail fields are cleared.
                this._isEnablePrinterAddressTextBox = value;
                this.RaisePropertyChanged("IsEnablePrinterAddressTextBox");
            }
        }

        #endregion ネットワーク機器名欄の活性化状態

        #region プリンタ接続設定コンボボックス欄の活性化状態

        /// <summary>
        /// プリンタ接続設定コンボボックス欄の活性化状態を取得・設定します。
        /// </summary>
        public bool IsEnablePrinterStateComboBox
        {
            get
            {
                return this._isEnablePrinterStateComboBox;
            }

            set
            {
                // The combo is enabled by a selection or by add mode, and disabled when the detail
                // fields are cleared.
                this._isEnablePrinterStateComboBox = value;
                this.RaisePropertyChanged("IsEnablePrinterStateComboBox");
            }
        }

        #endregion プリンタ接続設定コンボボックス欄の活性化状態

        #region プリンタ削除ボタン関係

        /// <summary>
        /// プリンタ削除ボタンの状態を取得・設定します。
        /// </summary>
        public bool IsEnableDeletePrinterButton
        {
            get
            {
                return this._isEnableDeletePrinterButton;
            }

            set
            {
                // Assigning the same value raises no notification.
                if (this._isEnableDeletePrinterButton == value)
                {
                    return;
                }

                this._isEnableDeletePrinterButton = value;
                this.RaisePropertyChanged("IsEnableDeletePrinterButton");
            }
        }

        #endregion プリンタ削除ボタン関係

        #region プリンタ追加ボタンのツールチップ

        /// <summary>
        /// プリンタ追加ボタンのツールチップを取得・設定します。
        /// </summary>
        public string AddPrinterButtonToolTip
        {
            get
            {
                return this._addPrinterButtonToolTip;
            }

            set
            {
                // Assigning the same tooltip text raises no notification.
                if (this._addPrinterButtonToolTip == value)
                {
                    return;
                }

                this._addPrinterButtonToolTip = value;
                this.RaisePropertyChanged("AddPrinterButtonToolTip");
            }
        }

        #endregion プリンタ追加ボタンのツールチップ

        #region プリンタ削除ボタンのツールチップ

        /// <summary>
        /// プリンタ削除ボタンのツールチップを取得・設定します。
        /// </summary>
        public string DeletePrinterButtonToolTip
        {
            get
            {
                return this._deletePrinterButtonToolTip;
            }

            set
            {
                // Assigning the same tooltip text raises no notification.
                if (this._deletePrinterButtonToolTip == value)
                {
                    return;
                }

                this._deletePrinterButtonToolTip = value;
                this.RaisePropertyChanged("DeletePrinterButtonToolTip");
            }
        }

        #endregion プリンタ削除ボタンのツールチップ

        #endregion バインディング

        #region 定数

        /// <summary>
        /// プリンタ接続設定ごとのオブジェクトを生成し、プリンタ接続設定一覧に格納です。
        /// </summary>
        private static readonly Dictionary<PrinterConnectSettingsEnum, StatusItem> SettingDatas = new()
        {
            { PrinterConnectSettingsEnum.Connect, new StatusItem(PrinterConnectSettingsEnum.Connect, Resources.Registered, new SolidColorBrush(Colors.LimeGreen)) },
            { PrinterConnectSettingsEnum.ViewOnly, new StatusItem(PrinterConnectSettingsEnum.ViewOnly, Resources.ViewOnly, new SolidColorBrush(Colors.OrangeRed)) },
            { PrinterConnectSettingsEnum.Detached, new StatusItem(PrinterConnectSettingsEnum.Detached, Resources.Detached, new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.DisConnect, new StatusItem(PrinterConnectSettingsEnum.DisConnect, Resources.Unregistered, new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.Unsupported, new StatusItem(PrinterConnectSettingsEnum.Unsupported, Resources.Unsupported, new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.Unknown, new StatusItem(PrinterConnectSettingsEnum.Unknown, Resources.Unknown, new SolidColorBrush(Colors.Gray)) },
            { PrinterConnectSettingsEnum.Loading, new StatusItem(PrinterConnectSettingsEnum.Loading, Resources.Loading, new SolidColorBrush(Colors.Gray)) }
        };

        /// <summary>
        /// プリンタ接続設定ごとに、設定可能な接続設定を格納した一覧です。
        /// </summary>
        private static readonly Dictionary<PrinterConnectSettingsEnum, List<PrinterConnectSettingsEnum>> SettableConnectionSettings = new()
        {
            { PrinterConnectSettingsEnum.Connect, new() { PrinterConnectSettingsEnum.Connect } },
            { PrinterConnectSettingsEnum.ViewOnly, new() { PrinterConnectSettingsEnum.ViewOnly, PrinterConnectSettingsEnum.Connect } },
            { PrinterConnectSettingsEnum.Detached, new() { PrinterConnectSettingsEnum.Detached, PrinterConnectSettingsEnum.Connect } },
            { PrinterConnectSettingsEnum.DisConnect, new() { PrinterConnectSettingsEnum.DisConnect } },
            { PrinterConnectSettingsEnum.Unsupported, new() { PrinterConnectSettingsEnum.Unsupported } },
            { PrinterConnectSettingsEnum.Unknown, new() { PrinterConnectSettingsEnum.Unknown } },
            { PrinterConnectSettingsEnum.Loading, new() { PrinterConnectSettingsEnum.Loading } }
        };
        #endregion 定数

        #region 列挙型

        #region StatusItem

        /// <summary>
        /// プリンタ接続設定ごとの情報格納クラスです。
        /// </summary>
        public class StatusItem
        {
            /// <summary>
            /// プリンタ接続設定を設定・取得します。
            /// </summary>
            public PrinterConnectSettingsEnum PrinterConnectSettings { get; set; }

            /// <summary>
            /// プリンタ接続設定の表示名を設定・取得します。
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// プリンタ接続設定の表示色を設定・取得します。
            /// </summary>
            public Brush Color { get; private set; }

            /// <summary>
            /// プリンタ接続設定ごとの情報を格納するコンストラクタです。
            /// </summary>
            /// <param name="printerConnectSettings"></param>
            /// <param name="name"></param>
            /// <param name="color"></param>
            public StatusItem(PrinterConnectSettingsEnum printerConnectSettings, string name, Brush color)
            {
                // The constructor only stores its arguments. SettingDatas creates one instance per
                // setting, and those same objects, including their brushes, are shared by every
                // combo list and every row.
                this.PrinterConnectSettings = printerConnectSettings;
                this.Name = name;
                this.Color = color;
            }
        }
        #endregion StatusItem

        #region PrinterItem

        /// <summary>
        /// プリンタ情報の情報格納クラスです。
        /// </summary>
        public class PrinterItem : ViewModel
        {
            #region メンバ

            /// <summary>
            /// プリンタの機器IDです。
            /// </summary>
            private string _machineid = string.Empty;

            /// <summary>
            /// プリンタの機種名です。
            /// </summary>
            private string _name = string.Empty;

            /// <summary>
            /// プリンタのIPアドレスです。
            /// </summary>
            private string _address = string.Empty;

            /// <summary>
            /// プリンタの接続設定です。
            /// </summary>
            private PrinterConnectSettingsEnum _connection;

            /// <summary>
            /// プリンタの接続設定の表示色です。
            /// </summary>
            private Brush _connectionSettingColor = new SolidColorBrush(Colors.Gray);

            /// <summary>
            /// プリンタの接続設定の表示名です。
            /// </summary>
            private string _connectionSettingName = string.Empty;

            /// <summary>
            /// プリンタの接続設定画像です。
            /// </summary>
            private BitmapFrame _connectionSettingImage = GetConnectionSettingImage(PrinterConnectSettingsEnum.Loading);


            #endregion メンバ

            #region コンストラクタ

            /// <summary>
            /// プリンタの情報から、プリンタ情報格納クラスを生成するコンストラクタです。
            /// </summary>
            /// <param name="machineid">プリンタの機器ID</param>
            /// <param name="address">プリンタのIPアドレス/param>
            /// <param name="connectionSetting">プリンタの接続設定</param>
            public PrinterItem(string machineid, IPAddress address, PrinterConnectSettingsEnum connectionSetting)
            {
                // The machine ID also becomes the display name, and the address is stored in its
                // text form.
                this.MachineID = machineid;
                this.Name = machineid;
                this.Address = address.ToString();
                this.Connection = connectionSetting;
                // The color and name come from the SettingDatas entry for the setting, so the
                // setting must be one of its keys.
                this.ConnectionColor = SettingDatas[this.Connection].Color;
                this.ConnectionName = SettingDatas[this.Connection].Name;
                // The image replaces the Loading image set by the field initializer.
                this.ConnectionSettingImage = GetConnectionSettingImage(this.Connection);
            }

            /// <summary>
            /// プリンタ情報のオブジェクトから、プリンタ情報格納クラスを生成するコンストラクタです。
            /// </summary>
            /// <param name="model">プリンタ情報格納クラスのオブジェクト</param>
            public PrinterItem(PrinterModel model)
            {
                // The row is filled from the model in the same way as the other constructor, with
                // the machine ID as both ID and name.
                this.MachineID = model.MachineID;
                this.Name = model.MachineID;
                // A null text form of the port becomes an empty string.
                this.Address = model.GetPort().ToString() ?? string.Empty;
                this.Connection = model.ConnectionSettings;
                this.ConnectionColor = SettingDatas[this.Connection].Color;
                this.ConnectionName = SettingDatas[this.Connection].Name;
                this.ConnectionSettingImage = GetConnectionSettingImage(this.Connection);

                // The row subscribes to the model, so changes to Port and ConnectionSettings
                // update this row without a rebuild.
                PropertyChangedEventManager.AddHandler(model, this.Model_PropertyChanged, string.Empty);
            }

            /// <summary>
            /// プリンタの接続設定に応じた値に変更します。
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
                // Events from senders that are not a PrinterModel are ignored. Property names are
                // matched as plain strings.
                if (sender is PrinterModel model)
                {
                    switch (e.PropertyName)
                    {
                        case "Port":
                            {
                                // A port change refreshes only the address text.
                                Address = model.GetPort().ToString() ?? string.Empty;
                                break;
                            }
                        case "ConnectionSettings":
                            {
                                // The name, color and image are all derived from Connection. They
                                // are refreshed together, and only when the setting has actually
                                // changed.
                                if (this.Connection != model.ConnectionSettings)
                                {
                                    this.Connection = model.ConnectionSettings;
                                    this.ConnectionName = SettingDatas[this.Connection].Name;
                                    this.ConnectionColor = SettingDatas[this.Connection].Color;
                                    this.ConnectionSettingImage = GetConnectionSettingImage(this.Connection);
                                }

                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }

            #endregion コンストラクタ

            #region 静的メソッド

            /// <summary>
            /// 接続設定に対応する接続設定の画像を取得します。
            /// </summary>
            /// <param name="connectionSetting"></param>
            /// <returns></returns>
            private static BitmapFrame GetConnectionSettingImage(PrinterConnectSettingsEnum connectionSetting)
            {
                // Each call writes the chosen resource bitmap into a new memory stream as PNG and
                // creates a new frame from it, so no two rows share an image object.
                MemoryStream ms = new();

                // Registered, ViewOnly and Loading each have their own image. Detached,
                // Unregistered, Unsupported and Unknown all use unknown_image.
                switch (connectionSetting)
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

            #endregion 静的メソッド

            #region バインディング

            /// <summary>
            /// プリンタの機器IDを取得・設定します。
            /// </summary>
            public string MachineID
            {
                get
                {
                    return this._machineid;
                }

                set
                {
                    // Assigning the same machine ID raises no notification.
                    if (value != this._machineid)
                    {
                        this._machineid = value;
                        this.RaisePropertyChanged("MachineID");
                    }
                }
            }

            /// <summary>
            /// プリンタの機種名を取得・設定します。
            /// </summary>
            public string Name
            {
                get
                {
                    return this._name;
                }

                set
                {
                    // Assigning the same name raises no notification.
                    if (value != this._name)
                    {
                        this._name = value;
                        this.RaisePropertyChanged("Name");
                    }
                }
            }

            /// <summary>
            /// プリンタのIPアドレスを取得・設定します。
            /// </summary>
            public string Address
            {
                get
                {
                    return this._address;
                }

                set
                {
                    // The notification is raised only when the address text actually changes, such
                    // as after a Port change on the model.
                    if (value != this._address)
                    {
                        this._address = value;
                        this.RaisePropertyChanged("Address");
                    }
                }
            }

            /// <summary>
            /// プリンタの接続設定を取得・設定します。
            /// </summary>
            public PrinterConnectSettingsEnum Connection
            {
                get
                {
                    return this._connection;
                }

                set
                {
                    // The notification is raised only when the setting actually changes.
                    if (value != this._connection)
                    {
                        this._connection = value;
                        this.RaisePropertyChanged("Connection");
                    }
                }
            }

            /// <summary>
            /// プリンタの接続設定の表示色を取得・設定します。
            /// </summary>
            public Brush ConnectionColor
            {
                get
                {
                    return this._connectionSettingColor;
                }

                set
                {
                    // Brushes are compared by reference. SettingDatas hands out one brush per
                    // setting, so assigning the same setting's brush again raises no notification.
                    if (value != this._connectionSettingColor)
                    {
                        this._connectionSettingColor = value;
                        this.RaisePropertyChanged("ConnectionColor");
                    }
                }
            }

            /// <summary>
            /// プリンタの接続設定の表示名を取得・設定します。
            /// </summary>
            public string ConnectionName
            {
                get
                {
                    return this._connectionSettingName;
                }

                set
                {
                    // Assigning the same display name raises no notification.
                    if (value != this._connectionSettingName)
                    {
                        this._connectionSettingName = value;
                        this.RaisePropertyChanged("ConnectionName");
                    }
                }
            }

            /// <summary>
            /// プリンタの接続設定画像を取得・設定します。
            /// </summary>
            public BitmapFrame ConnectionSettingImage
            {
                get
                {
                    return this._connectionSettingImage;
                }

                set
                {
                    // Frames are compared by reference. GetConnectionSettingImage creates a new
                    // frame on every call, so each refresh raises a notification.
                    if (value != this._connectionSettingImage)
                    {
                        this._connectionSettingImage = value;
                        this.RaisePropertyChanged("ConnectionSettingImage");
                    }
                }
            }
            #endregion バインディング
        }
        #endregion PrinterItem

        #endregion 列挙型
    }
    #endregion VmPrinterSettingsWindow
}
