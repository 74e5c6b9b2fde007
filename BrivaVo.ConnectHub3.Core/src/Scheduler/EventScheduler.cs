/*
 * Runs the hub's startup as a resumable state machine, then keeps background loops going that
 * refresh printers, modules, the subscription plan and release news. SplashProcess walks
 * SplashStage from INITIALIZE to FINISH: it loads hub settings from SQLite, checks sign-in and, on
 * Windows, a root certificate, syncs the default modules, reads the plan, initializes the
 * PrinterCommander and resolves the printer-search types by reflection. A failing stage returns
 * false, and the next call resumes at that stage. FINISH starts six loops that share the printer
 * list, the resolved reflection types and OnlineMode. Added printers get a property hook that
 * sends Initialize and Sync requests and feeds a one-time connection report, while bindable
 * properties publish update flags and persisted settings.
 */
using ConnectHub3.CommonModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Utility;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using static BrivaVo.Common.Interface.ResourceList;

namespace BrivaVo.ConnectHub3.Core.Scheduler
{
    /// <summary>
    /// イベントスケジューラークラス
    /// </summary>
    public class EventScheduler : NotificationObject
    {
        /// <summary>
        /// 登録机テーブルテーブル名
        /// </summary>
        private const string REGISTERED_TABLE_NAME = "RegisteredTable";

        /// <summary>
        /// 登録机テーブルのMachineid列
        /// </summary>
        private const string MACHINEID_COLUMN = "Machineid";

        /// <summary>
        /// 登録机テーブルのVersion列
        /// </summary>
        private const string VERSION_COLUMN = "Version";

        /// <summary>
        /// 登録机テーブルのIPAddress列
        /// </summary>
        private const string IPADDRESS_COLUMN = "IPAddress";

        /// <summary>
        /// 登録机テーブルのNickname列
        /// </summary>
        private const string NICKNAME_COLUMN = "Nickname";

        /// <summary>
        /// 登録机テーブルのOrderNumber列
        /// </summary>
        private const string ORDERNUMBER_COLUMN = "OrderNumber";

        /// <summary>
        /// 登録机テーブルのPrinterModel列
        /// </summary>
        private const string CONNECTION_COLUMN = "ConnectionSetting";

        /// <summary>
        /// 登録机テーブルのDllname列
        /// </summary>
        private const string DLLNAME_COLUMN = "DllName";

        /// <summary>
        /// 登録机テーブルのTLSCertHash列
        /// </summary>
        private const string TLSCERTHASH_COLUMN = "TLSCertHash";

        /// <summary>
        /// HubSettingテーブル名
        /// </summary>
        private const string TABLE_HUB_SETTING = "HubSettingsTable";

        /// <summary>
        /// HubSettingテーブルのType列
        /// </summary>
        private const string COLUMN_TYPE = "Type";

        /// <summary>
        /// HubSettingテーブルのValue列
        /// </summary>
        private const string COLUMN_VALUE = "Value";

        /// <summary>
        /// HubSettingテーブルのChangeDateTime列
        /// </summary>
        private const string COLUMN_CHANGE_DATETIME = "ChangeDateTime";

        /// <summary>
        /// 検出済みDevice情報のType
        /// </summary>
        private const string TYPE_AUTO_FOUND_DEVICE_LIST = "AutoFoundDeviceList";

        /// <summary>
        /// WhatsNew表示のType
        /// </summary>
        private const string TYPE_CHECK_WHATSNEW = "ShowWhatsNew";

        /// <summary>
        /// ピン留めプリンタ情報のType
        /// </summary>
        private const string TYPE_PINNED_PRINTERS = "PinnedPrinters";

        /// <summary>
        /// 自動登録設定のType (WPF app: register found printers automatically)
        /// </summary>
        private const string TYPE_AUTO_REGISTER = "AutoRegisterEnable";

        /// <summary>
        /// VWバックアップ設定テーブル名
        /// </summary>
        private const string BACKUP_TABLE_NAME = "VWBackupSettingTable";

        /// <summary>
        /// 自動バックアップ設定名
        /// </summary>
        private const string COLUMN_ENABLEAUTOBACKUP = "VW7EnableAutoBackup";

        /// <summary>
        /// ジョブ自動バックアップ設定名
        /// </summary>
        private const string COLUMN_ENABLEAUTOJOBBACKUP = "VW7EnableAutoJobBackup";

        /// <summary>
        /// ジョブイメージ自動バックアップ設定名
        /// </summary>
        private const string COLUMN_ENABLEAUTOJOBBACKUP_IMAGE = "VW7EnableAutoJobImageBackup";

        /// <summary>
        /// Synchronizing の Timeout 秒数
        /// </summary>
        private const int SYNC_TIMEOUT_SEC = 300;

        /// <summary>
        /// イベントスケジューラー初期化インターフェース
        /// </summary>
        private readonly IEventSchedulerInitializer _eventSchedulerInitializer;

        /// <summary>
        /// ユーザー設定初期化インスタンス
        /// </summary>
        private readonly UserPreferences.IUserPreferencesInitializer _userPrefsInitializer;

        /// <summary>
        /// プリンタ自動検出タスク
        /// </summary>
        private readonly Task PeriodicPrinterCheckTask;

        /// <summary>
        /// ConnectHub最新バージョンの確認タスク
        /// </summary>
        private readonly Task PeriodicConnectHubVersionCheckTask;

        /// <summary>
        /// Dllの最新バージョンの確認タスク
        /// </summary>
        private readonly Task PeriodicDllVersionCheckTask;

        /// <summary>
        /// ニックネームの確認タスク
        /// </summary>
        private readonly Task PeriodicNicknameCheckTask;

        /// <summary>
        /// サブスクリプションの確認タスク
        /// </summary>
        private readonly Task PeriodicSubscCheckTask;

        /// <summary>
        /// WhatsNewの確認タスク
        /// </summary>
        private readonly Task PeriodicWhatsNewCheckTask;

        /// <summary>
        /// D2Cの呼び出し
        /// </summary>
        private readonly Func<JObject, Task<JObject>> _d2CInvoke;

        /// <summary>
        /// SQLite アクセサ
        /// </summary>
        private readonly Common.Interface.ILocalResourceAccessor _accessor;

        /// <summary>
        /// プリンタ検索クラス
        /// </summary>
        private Type? searcherType = null;

        /// <summary>
        /// プリンタ情報クラス
        /// </summary>
        private Type? printerInfoType = null;

        /// <summary>
        /// ステータスの保存変数
        /// </summary>
        private SplashProcessStage _splashStage;

        /// <summary>
        /// Executeスプラッシュプロセスタスク
        /// </summary>
        public enum SplashProcessStage
        {
            /// <summary>
            /// INITIALIZE through FINISH is the normal order SplashProcess walks. A new instance
            /// starts at INITIALIZE because it is the enum's default value.
            /// </summary>
            INITIALIZE,
            LOAD_HUB_SETTINGS,
            ACCOUNT_CHECK,
            CHECK_CERTIFICATE,
            SYNC_DEFAULT_DLL,
            CHECK_SUBSCRIPTION,
            INIT_PRINTER_COMMANDER,
            PRINTER_SEARCH,
            CHECK_INFORMATION,
            FINISH,
            /// <summary>
            /// The remaining stages record where an earlier SplashProcess call returned false. On
            /// the next call each one maps back to the stage to retry; for example, NO_SIGNIN
            /// returns to ACCOUNT_CHECK and DEFAULT_DLL_TYPE_ERROR returns to SYNC_DEFAULT_DLL.
            /// </summary>
            NO_SIGNIN,
            NO_CERTIFICATE,
            FAILED_SYNC_DEFAULT_DLL,
            FAILED_INIT_PRINTER_COMMANDER,
            DEFAULT_DLL_TYPE_ERROR,
        }

        /// <summary>
        /// ConnectHub3.Scheduler クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="eventSchedulerInitializer"></param>
        /// <param name="userPrefsInitializer"></param>
        public EventScheduler(IEventSchedulerInitializer eventSchedulerInitializer,
                              UserPreferences.IUserPreferencesInitializer userPrefsInitializer)
        {
            // The initializer is kept for the object's lifetime. PrinterCommander, DllManager and
            // account lookups go through it on each use rather than being cached here.
            _eventSchedulerInitializer = eventSchedulerInitializer;
            _userPrefsInitializer = userPrefsInitializer;

            // プリンタ自動検出
            PeriodicPrinterCheckTask = new Task(async () => await PeriodicPrinterCheck());

            // ConnectHub最新バージョン確認
            PeriodicConnectHubVersionCheckTask = new Task(async () => await PeriodicConnectHubVersionCheck());

            // Dll最新バージョン確認
            PeriodicDllVersionCheckTask = new Task(async () => await PeriodicDllVersionCheck());

            // ニックネーム確認
            PeriodicNicknameCheckTask = new Task(async () => await PeriodicNicknameCheck());

            // サブスクリプション確認
            PeriodicSubscCheckTask = new Task(async () => await PeriodicSubscCheck());

            // WhatsNew確認
            PeriodicWhatsNewCheckTask = new Task(async () => await PeriodicWhatsNewCheck());

            _connectHubVersion = new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0");

            // The cloud call delegate is fetched once and reused by the nickname, sign-in, version
            // and upload calls. GetSubscriptionByD2C and ExecuteWhatsNewCheck fetch it again from
            // the initializer on each call instead.
            _d2CInvoke = eventSchedulerInitializer.GetD2CInvokeFunction();

            // A single accessor serves the hub settings, registered printer and backup tables for
            // every method below.
            _accessor = eventSchedulerInitializer.GetSQLiteAccessorInstance();

            // ユーザー設定から値を読み込む (ネットワーク接続が無くても実行したいので、async/awaitしない)
            _language = _userPrefsInitializer.GetPreferences("Language", "en-US");
            // The stored hash lets ExecuteWhatsNewCheck tell, across restarts, whether the
            // downloaded release notes have changed since they were last seen.
            whatsNewHash = _userPrefsInitializer.GetPreferences("WhatsNewHash", string.Empty);
        }

        /// <summary>
        /// スプラッシュステージ
        /// </summary>
        public SplashProcessStage SplashStage
        {
            get => _splashStage;
            private set
            {
                // Notifies only on a real change, so assigning the current stage again raises no
                // event.
                if (value != _splashStage)
                {
                    _splashStage = value;
                    RaisePropertyChanged("SplashStage");
                }
            }
        }

        // <summary>
        /// Webに接続している場合はTRUE,接続していない(オフライン)場合はFALSE
        /// </summary>
        public bool OnlineMode { get; private set; } = true;

        /// <summary>
        /// Execute Splash Process.
        /// </summary>
        public async Task<bool> SplashProcess(bool online)
        {
            // Set on every call. The sign-in, module sync, hub version and module update checks
            // read it, and each of them passes or skips when it is false.
            OnlineMode = online;

            // Once startup has finished, a later call only refreshes the subscription plan. The
            // stages and StartPeriodicProcess are not run again, so the loops are started once.
            if (SplashStage == SplashProcessStage.FINISH)
            {
                // サブスクリプション
                var account = _eventSchedulerInitializer.GetAccountManagerInterface();
                account.SubscriptionPlan = await GetSubscriptionByD2C();
                Utility.Log.logger.Info($"Plan : {_eventSchedulerInitializer.GetAccountManagerInterface().SubscriptionPlan}");
                return true;
            }

            // Each case advances SplashStage and continues, so one call runs as many stages as
            // succeed. Example: on Windows with the root certificate missing, the call returns
            // false at NO_CERTIFICATE; the next call maps that back to CHECK_CERTIFICATE and
            // resumes there, without repeating settings or sign-in.
            while (true)
            {
                switch (SplashStage)
                {
                    // Only the very first call starts here; later calls pick up from whatever
                    // stage the previous call left behind.
                    case SplashProcessStage.INITIALIZE:
                        // 初回スプラッシュ処理
                        SplashStage = SplashProcessStage.LOAD_HUB_SETTINGS;
                        Utility.Log.logger.Info("Start to initialize.");
                        continue;

                    case SplashProcessStage.LOAD_HUB_SETTINGS:
                        // Hub Setting欄のロード
                        await LoadHubSettings();
                        // Settings load before any network step, so AutoFoundDevices and
                        // PinnedPrinters have their stored values even when sign-in later fails.
                        SplashStage = SplashProcessStage.ACCOUNT_CHECK;
                        Utility.Log.logger.Info("Load hub settings - Completed");
                        continue;

                    // A failed sign-in is the only exit from this stage. Offline, IsSignIn reports
                    // true, so startup carries on without a cloud check.
                    case SplashProcessStage.ACCOUNT_CHECK:
                        // アカウントのチェック (サインイン しているか)
                        if (!await IsSignIn())
                        {
                            SplashStage = SplashProcessStage.NO_SIGNIN;
                            return false;
                        }

                        // サインイン情報送信
                        await ConnectHubInfo.PutConnectHubSigninInfo(
                            new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0"),
                            _d2CInvoke);

                        // The certificate check reads the Windows certificate store, so other
                        // platforms go straight to the module sync.
                        if (OperatingSystem.IsWindows())
                        {
                            SplashStage = SplashProcessStage.CHECK_CERTIFICATE;
                        }
                        else
                        {
                            SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                        }
                        Utility.Log.logger.Info("Account check - Completed");
                        continue;

                    // Leaves this stage only when the expected root certificate is present and
                    // valid right now. Otherwise the caller gets false with NO_CERTIFICATE set,
                    // and the next call repeats only this check.
                    case SplashProcessStage.CHECK_CERTIFICATE:
                        // ルート証明書があるか確認
                        if (OperatingSystem.IsWindows() && !CheckCertificate())
                        {
                            // ない場合はネットワークチェック&ルート証明書再取得の画面へ
                            SplashStage = SplashProcessStage.NO_CERTIFICATE;
                            return false;
                        }

                        SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                        Utility.Log.logger.Info("Check certificate - Completed");
                        continue;

                    case SplashProcessStage.SYNC_DEFAULT_DLL:
                        // Both the default and the app module sets must sync for this stage to
                        // pass. Offline, SyncDefaultDll returns true without syncing.
                        if (!await SyncDefaultDll())
                        {
                            SplashStage = SplashProcessStage.FAILED_SYNC_DEFAULT_DLL;
                            return false;
                        }
                        SplashStage = SplashProcessStage.CHECK_SUBSCRIPTION;
                        Utility.Log.logger.Info("Syncronize default dlls - Completed.");
                        continue;

                    // This stage never fails: whatever GetSubscriptionByD2C returns, including an
                    // empty JObject, becomes the account's plan.
                    case SplashProcessStage.CHECK_SUBSCRIPTION:
                        // サブスクリプション
                        _eventSchedulerInitializer.GetAccountManagerInterface().SubscriptionPlan = await GetSubscriptionByD2C();
                        SplashStage = SplashProcessStage.INIT_PRINTER_COMMANDER;
                        Utility.Log.logger.Info("Check subscription - Completed");
                        Utility.Log.logger.Info($"Plan : {_eventSchedulerInitializer.GetAccountManagerInterface().SubscriptionPlan}");
                        continue;

                    // The commander must initialize before the printer-search types are resolved
                    // and the periodic printer loops start.
                    case SplashProcessStage.INIT_PRINTER_COMMANDER:
                        // プリンタコマンダーの初期化
                        if (!await InitializePrinterCommander())
                        {
                            SplashStage = SplashProcessStage.FAILED_INIT_PRINTER_COMMANDER;
                            return false;
                        }
                        SplashStage = SplashProcessStage.PRINTER_SEARCH;
                        Utility.Log.logger.Info("Initialize PrinterCommander - Completed.");
                        continue;

                    // Resolves the discovery type and the printer-info type from the search module
                    // by reflection. If the module or a type is missing, the field stays null, and
                    // ExecutemDNSCheck and ExecuteTLSCheck then return without doing anything.
                    case SplashProcessStage.PRINTER_SEARCH:
                        // プリンタ検索
                        var printerSearchDll = _eventSchedulerInitializer.GetDllManagerInstance().GetDllAssembly("EVLEBEXPrinterSearch.dll");
                        // Each type is resolved only once; a type found on an earlier call is kept
                        // for retries and for the periodic loops.
                        if (searcherType == null)
                        {
                            searcherType = printerSearchDll?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher");
                        }
                        if (printerInfoType == null)
                        {
                            printerInfoType = printerSearchDll?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo");
                        }
                        SplashStage = SplashProcessStage.CHECK_INFORMATION;
                        Utility.Log.logger.Info("Printer search  - Completed.");
                        continue;

                    // The release-news and backup-notice flags are computed before FINISH, so they
                    // are already set when the loops start.
                    case SplashProcessStage.CHECK_INFORMATION:
                        // 各種情報のチェック
                        // WhatsNewチェック
                        await ExecuteWhatsNewCheck(_language);
                        await CheckVWBackupAutoSaveSettings();
                        // 終了
                        SplashStage = SplashProcessStage.FINISH;
                        Utility.Log.logger.Info("Check notification - Completed.");
                        continue;

                    // Reached once per instance, because later calls return early at the FINISH
                    // check at the top.
                    case SplashProcessStage.FINISH:
                        // 定期処理実行開始
                        Utility.Log.logger.Info("Start to execute periodic processes.");
                        StartPeriodicProcess();
                        Utility.Log.logger.Info("Finish initializing.");
                        return true;

                    // Failure stages are seen only on re-entry. Each one sends the loop back to
                    // the stage that failed.
                    case SplashProcessStage.NO_SIGNIN:
                        SplashStage = SplashProcessStage.ACCOUNT_CHECK;
                        continue;

                    case SplashProcessStage.NO_CERTIFICATE:
                        SplashStage = SplashProcessStage.CHECK_CERTIFICATE;
                        continue;

                    // Logs the earlier failure as the retry begins.
                    case SplashProcessStage.FAILED_SYNC_DEFAULT_DLL:
                        SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                        Utility.Log.logger.Error("Failed to syncronize default DLL.");
                        continue;

                    case SplashProcessStage.FAILED_INIT_PRINTER_COMMANDER:
                        SplashStage = SplashProcessStage.INIT_PRINTER_COMMANDER;
                        Utility.Log.logger.Error("Failed to printer commander init.");
                        continue;

                    // Restarts from the module sync.
                    case SplashProcessStage.DEFAULT_DLL_TYPE_ERROR:
                        SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                        Utility.Log.logger.Error("Default DLL type error.");
                        continue;

                    // No defined stage reaches this; any other value ends the call with false.
                    default:
                        return false;
                }
            }
        }
        #region Periodic Process

        /// <summary>
        /// PeriodicProcess tasks start.
        /// </summary>
        public void StartPeriodicProcess()
        {
            // プリンタ自動検出が定期実行中でなければ
            if (PeriodicPrinterCheckTask.Status == TaskStatus.Created)
            {
                // 定期実行を開始する
                PeriodicPrinterCheckTask.Start();
            }

            // ConnectHub最新バージョン確認が定期実行中でなければ
            if (PeriodicConnectHubVersionCheckTask.Status == TaskStatus.Created)
            {
                // 定期実行を開始する
                PeriodicConnectHubVersionCheckTask.Start();
            }

            // Dll最新バージョンの確認が定期実行中でなければ
            if (PeriodicDllVersionCheckTask.Status == TaskStatus.Created)
            {
                // 定期実行を開始する
                PeriodicDllVersionCheckTask.Start();
            }

            // ニックネーム確認が定期実行中でなければ
            if (PeriodicNicknameCheckTask.Status == TaskStatus.Created)
            {
                // 定期実行を開始する
                PeriodicNicknameCheckTask.Start();
            }

            // サブスクリプション確認が定期実行中でなければ
            if (PeriodicSubscCheckTask.Status == TaskStatus.Created)
            {
                // 定期実行を開始する
                PeriodicSubscCheckTask.Start();
            }

            // WhatsNew確認が定期実行中でなければ
            if (PeriodicWhatsNewCheckTask.Status == TaskStatus.Created)
            {
                // 定期実行を開始する
                PeriodicWhatsNewCheckTask.Start();
            }
        }

        /// <summary>
        /// ConnectHub最新バージョンの確認
        /// </summary>
        private async Task PeriodicConnectHubVersionCheck()
        {
            // Checks once right away, then about once a day.
            await CheckHubLatest();

            var oldTime = DateTimeOffset.Now;
            // Wakes every 60 minutes and checks only when more than 23 hours have passed. Starting
            // at time T, the wakes at T+1h through T+23h skip, and the wake at T+24h runs
            // CheckHubLatest and resets the clock. The loop never ends.
            while (true)
            {
                // 1時間ごとに23時間経過したかチェック
                await Task.Delay(TimeSpan.FromMinutes(60));
                if (DateTimeOffset.Now.Subtract(oldTime).TotalHours > 23)
                {
                    await CheckHubLatest();
                    oldTime = DateTimeOffset.Now;
                }
            }
        }

        /// <summary>
        /// Dllバージョンの確認・監視
        /// </summary>
        private async Task PeriodicDllVersionCheck()
        {
            // Unlike the hub version loop, nothing runs at start: the first module check happens
            // on the hourly wake about 24 hours later.
            var oldTime = DateTimeOffset.Now;

            while (true)
            {
                // 1時間に一回チェックする
                await Task.Delay(TimeSpan.FromMinutes(60));

                var now = DateTimeOffset.Now;
                var timeSpan = now.Subtract(oldTime);

                // CheckDllLatest returns true only when both update checks return false, so
                // IsExistsLatestDllVersion turns true as soon as either check returns true. The
                // clock resets only after a check has finished.
                if (timeSpan.TotalHours > 23)
                {
                    // 更新があるかチェックする
                    IsExistsLatestDllVersion = !await CheckDllLatest();
                    oldTime = DateTimeOffset.Now;
                }
            }
        }

        /// <summary>
        /// Dllの最新バージョン確認
        /// </summary>
        private async Task<bool> CheckDllLatest()
        {
            // Offline reports true without asking, which clears IsExistsLatestDllVersion.
            if (!OnlineMode)
            {
                return true;
            }
            // The two checks run one after the other, and each result is negated before they are
            // combined.
            bool b_default = !await _eventSchedulerInitializer.GetDllManagerInstance().CheckDefaultDllUpdate();
            bool b_series = !await _eventSchedulerInitializer.GetDllManagerInstance().CheckSeriesDllUpdate();

            // After both tasks are complete, retrieve the results.
            return (b_default && b_series);
        }

        /// <summary>
        /// ニックネーム更新
        /// </summary>
        private async Task PeriodicNicknameCheck()
        {
            // Polls every minute. Nicknames refresh once an hour has passed, or on the next minute
            // after PrinterList_CollectionHandler flags an added printer.
            var oldTime = DateTimeOffset.Now;
            while (true)
            {
                // 1分経過したかチェック
                await Task.Delay(TimeSpan.FromMinutes(1));
                if (DateTimeOffset.Now.Subtract(oldTime) >= TimeSpan.FromHours(1)
                    || bAddedPrinterModel)
                {
                    List<string> machineList = _eventSchedulerInitializer.GetPrinterCommanderInstance().PrinterList.Keys.ToList();  // プリンター登録数

                    // Cleared after the machine IDs are copied. A printer added after this point
                    // sets the flag again and is picked up a minute later.
                    bAddedPrinterModel = false;

                    // Awaited before the clock resets, so the hour counts from the end of the
                    // refresh.
                    await UpdatePrinterNickname(machineList);

                    oldTime = DateTimeOffset.Now;
                }
            }
        }

        /// <summary>
        /// ニックネーム更新
        /// </summary>
        private async Task UpdatePrinterNickname(List<string> machineList)
        {
            //WEBAPI読み出し
            var result = await MachineInfo.GetNickname(machineList, _d2CInvoke);
            // Cloud entries whose machine ID is no longer in the printer list are ignored. An
            // empty or null nickname clears the printer's nickname to null.
            foreach (MachineInfo.NicknameClass nickname in result)
            {
                //Webから取得した机IDをPrinterlistで持っているか確認
                if (_eventSchedulerInitializer.GetPrinterCommanderInstance().PrinterList.ContainsKey(nickname.Machineid))
                {
                    //持っていたらニックネームを更新
                    if (string.IsNullOrEmpty(nickname.Nickname))
                    {
                        _eventSchedulerInitializer.GetPrinterCommanderInstance().PrinterList[nickname.Machineid].Nickname = null;
                    }
                    else
                    {
                        _eventSchedulerInitializer.GetPrinterCommanderInstance().PrinterList[nickname.Machineid].Nickname = nickname.Nickname;
                    }
                }
            }
        }

        /// <summary>
        /// プリンター状態更新 
        /// </summary>
        private async Task PeriodicPrinterCheck()
        {
            // Discovery and the TLS refresh run in this order every minute. Any exception from
            // either is swallowed so the loop survives, but a throw in discovery skips that
            // minute's TLS check.
            while (true)
            {
                try
                {
                    // プリンタ探索
                    // プリンタ情報取得
                    // プリンタ情報更新
                    await ExecutemDNSCheck();

                    // プリンタtlsCert更新
                    await ExecuteTLSCheck();
                }
                catch
                {
                    // ignored
                }

                // The delay follows the work, so each cycle takes one minute plus the time the
                // checks take.
                await Task.Delay(60000); // 探索は1分ごとに行います
            }
        }

        /// <summary>
        /// Matches the printers found on the network against the registered ones by address, and
        /// registers and connects the unregistered ones while IsAutoRegisterEnable is on. It
        /// does nothing until PRINTER_SEARCH has resolved both reflection types.
        /// </summary>
        private async Task ExecutemDNSCheck()
        {
            if(searcherType == null || printerInfoType == null)
            {
                return;
            }

            // プリンタ探索
            IEnumerable<object>? printerInfoList =
                await (searcherType.InvokeMember("SearchPrinter", BindingFlags.InvokeMethod, null, null, null) as
                                                   Task<List<object>> ?? throw new NotImplementedException()) as IEnumerable<object>;  // Dynamic bind

            // SearchPrinter is invoked as a static method. A result that is not a
            // Task<List<object>> throws NotImplementedException, and a null list throws
            // InvalidCastException; PeriodicPrinterCheck catches both.
            if (printerInfoList == null) { throw new InvalidCastException(); }

                // コマンダー
                PrinterCommander commander = _eventSchedulerInitializer.GetPrinterCommanderInstance();

                // A result of the wrong type, or one without a string Version, an IPAddress
                // Address or a string DllName, throws and ends the whole pass, so the results
                // after it are not processed that minute.
                foreach (var printerInfo in printerInfoList)   // 探索結果分loop
                {
                    if (printerInfo.GetType() != printerInfoType) { throw new InvalidCastException(); }
                    // 取得データ
                    var machineid = printerInfoType.InvokeMember(MACHINEID_COLUMN, BindingFlags.GetProperty,
                                                 null, printerInfo, null) as string ?? throw new NotImplementedException();
                    // Results without a machine ID are skipped.
                    if (!string.IsNullOrEmpty(machineid))   // 机IDが取得できた時
                    {
                        if (!(printerInfoType.InvokeMember(VERSION_COLUMN, BindingFlags.GetProperty, null, printerInfo, null) is string version))
                        {
                            throw new NotImplementedException();
                        }

                        // The reconcile below runs when the machine ID is not registered yet, or
                        // when SetPort on the registered printer returns true. Because the check
                        // short-circuits, SetPort is never called for unregistered machines; those
                        // are added here only while IsAutoRegisterEnable is on.
                        var ipAddress = printerInfoType.InvokeMember("Address", BindingFlags.GetProperty,
                                                             null, printerInfo, null) as IPAddress ?? throw new NotImplementedException();
                        if (!(printerInfoType.InvokeMember(DLLNAME_COLUMN, BindingFlags.GetProperty, null, printerInfo, null) is string dllName))
                        {
                            throw new NotImplementedException();
                        }

                        // 未登録の机、またはポート更新要求が通った時
                        if (!commander.PrinterList.TryGetValue(machineid, out var printer) || printer.SetPort(ipAddress))
                        {
                            // 自動登録が有効な時は未登録の机を見つけた内容(証明書ハッシュ含む)で登録して接続する
                            if (printer == null && IsAutoRegisterEnable)
                            {
                                var certHash = printerInfoType.InvokeMember("CertHash", BindingFlags.GetProperty, null, printerInfo, null) as string ?? string.Empty;
                                if (await commander.RegisterPrinter(machineid, version, ipAddress, dllName, certHash))
                                {
                                    await commander.RequestChangePrinterConnectSetting(commander.PrinterList[machineid], PrinterConnectSettingsEnum.Connect, true);
                                }
                            }

                            // 机IDが登録済みの机と異なる且つ同一IPの机が他に登録されていたらIPを偽装として無効にする
                            foreach (var devPrinter in commander.PrinterList)   // 　プリンタリストの検査
                            {
                                // 同じIPで違う机IDのもの発見
                                if (Equals(devPrinter.Value.GetPort(), ipAddress) && !Equals(devPrinter.Key, machineid))
                                {
                                    // Any other registered printer holding the same address under
                                    // a different machine ID gets the all-zero address, and its
                                    // status becomes Error unless it is Disconnectable. Example:
                                    // printer A is registered at an address and printer B is then
                                    // found there; A loses the address and shows Error.
                                    devPrinter.Value.SetPort(new IPAddress(new byte[] { 0x00, 0x00, 0x00, 0x00 }));  // 他は無効化してしまう

                                    if (devPrinter.Value.ConnectionStatus != PrinterConnectStatusEnum.Disconnectable)
                                    {
                                        devPrinter.Value.ConnectionStatus = PrinterConnectStatusEnum.Error;
                                    }
                                }
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// プリンターからのTLS情報の更新
        /// </summary>
        private async Task ExecuteTLSCheck()
        {
            // Asks each registered printer for its certificate over TLS. It adds to a copy of
            // MyRestrictedCerts the printers whose certificate hash differs from the stored
            // record.
            if(searcherType == null || printerInfoType == null)
            {
                return;
            }

            // リフレクションを利用してEVLEBEXPrinterSearch.dllのSearchPrinterInfoWithTLS(IPAddress ipAddress, out PrinterInfo printerInfo)メソッドを呼び出し、メソッドの戻り値を利用してMyRestrictedCertsを更新する。
            MethodInfo searchPrinterInfoWithTLS;
            try
            {
                // The static method is looked up on every pass. If the search module lacks it, the
                // pass ends quietly.
                searchPrinterInfoWithTLS = searcherType.GetMethod("SearchPrinterInfoWithTLS", BindingFlags.Public | BindingFlags.Static) ?? throw new Exception("Can't check tls connection.");
            }
            catch (Exception)
            {
                // メソッドが取得できなかった場合は処理を中断する
                return;
            }

            var printerCommander = _eventSchedulerInitializer.GetPrinterCommanderInstance();

            // Work happens on a copy, so the published list changes only once, when the pass
            // assigns the copy at the end.
            var tempMyRestrictedCerts = new List<PrinterCommander.MachineCertInfo>();

            try
            {
                tempMyRestrictedCerts.AddRange(printerCommander.MyRestrictedCerts);
            }
            catch (Exception)
            {
                throw;
            }


            // Printers that already have an entry in MyRestrictedCerts are not asked again. That
            // lookup reads the published list, which this pass does not change until it finishes.
            foreach (var printerKvp in printerCommander.PrinterList)
            {
                try
                {
                    // すでにcert情報を取得したプリンターの場合は、取得要求を行わない
                    if (printerCommander.MyRestrictedCerts.Any(item => item.Machineid == printerKvp.Key))
                    {
                        continue;
                    }

                    var printerIpAddress = printerKvp.Value.GetPort();
                    // The printer's port is turned back into an IPAddress through its text form. A
                    // value that does not parse skips the printer.
                    if (!IPAddress.TryParse(printerIpAddress.ToString(), out IPAddress? ipAddress) || ipAddress == null)
                    {
                        // IPアドレスが取得できなかった場合は次のプリンターへ
                        continue;
                    }
                    // Reflection passes out parameters through the argument array: slot 1 starts
                    // as null and holds the PrinterInfo once Invoke returns.
                    var arguments = new object?[] { ipAddress, null };
                    // Invoke the method
                    searchPrinterInfoWithTLS.Invoke(null, arguments);

                    // Retrieve the result
                    var printerInfo = arguments[1];
                    // 検索結果のチェック
                    if (printerInfo == null || printerInfo.GetType() != printerInfoType) { throw new InvalidCastException(); }
                    // A null or wrongly typed result throws. The per-printer catch below swallows
                    // it and moves on to the next printer.
                    var machineid = printerInfoType.InvokeMember(MACHINEID_COLUMN, BindingFlags.GetProperty,
                                                                 null, printerInfo, null) as string ??
                                    throw new NotImplementedException();
                    if (string.IsNullOrEmpty(machineid))
                    {
                        // 机IDが取得できなかったプリンターだった場合は無視する
                        continue;
                    }
                    // These checks only validate the shape of the result; a mismatch throws and
                    // skips this printer.
                    if (!(printerInfoType.InvokeMember(VERSION_COLUMN, BindingFlags.GetProperty, null, printerInfo,
                                                       null) is string))
                    {
                        throw new NotImplementedException("GetProperty: Machineid");
                    }

                    if (!(printerInfoType.InvokeMember("Address", BindingFlags.GetProperty, null, printerInfo, null) is IPAddress))
                    {
                        throw new NotImplementedException("GetProperty: Version");
                    }

                    if (!(printerInfoType.InvokeMember(DLLNAME_COLUMN, BindingFlags.GetProperty, null, printerInfo, null) is string))
                    {
                        throw new NotImplementedException("GetProperty: DllName");
                    }

                    // A missing or non-bool IsTLS counts as false. Issuer, Subject and CertHash
                    // must be strings, or the printer is skipped.
                    var isTls = printerInfoType.InvokeMember("IsTLS", BindingFlags.GetProperty,
                                                                null, printerInfo, null) as bool? ?? false;
                    var issuer = printerInfoType.InvokeMember("Issuer", BindingFlags.GetProperty, null, printerInfo, null) as string
                                        ?? throw new NotImplementedException("GetProperty: Issuer"); ;
                    var subject = printerInfoType.InvokeMember("Subject", BindingFlags.GetProperty, null, printerInfo, null) as string
                                        ?? throw new NotImplementedException("GetProperty: Subject"); ;
                    var certHash = printerInfoType.InvokeMember("CertHash", BindingFlags.GetProperty, null, printerInfo, null) as string
                                        ?? throw new NotImplementedException("GetProperty: CertHash"); ;


                    // Only TLS printers that report a non-empty hash are compared with the stored
                    // record; other printers leave the list unchanged.
                    if (isTls && !string.IsNullOrEmpty(certHash))
                    {
                        var receiveInfo = new PrinterCommander.MachineCertInfo
                        {
                            Machineid = machineid,
                            Issuer = issuer,
                            Subject = subject,
                            CertHash = certHash,
                        };

                        // The helper changes the list it is given and returns that same list.
                        tempMyRestrictedCerts = await CompareCertHashAsync(
                                receiveInfo,
                                tempMyRestrictedCerts);
                    }
                }
                catch (Exception)
                {
                    // 例外が発生したプリンターは処理を飛ばす
                }
            }

            // Published once per pass, including the entries copied in at the start.
            printerCommander.MyRestrictedCerts = tempMyRestrictedCerts;
        }

        /// <summary>
        /// TLS証明情報の比較を実施
        /// </summary>
        /// <param name="receiveInfo"></param>
        /// <param name="certInfoList"></param>
        /// <returns></returns>
        private async Task<List<PrinterCommander.MachineCertInfo>> CompareCertHashAsync(
           PrinterCommander.MachineCertInfo receiveInfo,
           List<PrinterCommander.MachineCertInfo> certInfoList)
        {
            // tempMyRestrictedCert.Machineidと一致したら、一旦削除
            var oldInfo = certInfoList.FirstOrDefault(certInfoItem => certInfoItem.Machineid == receiveInfo.Machineid);
            // Any existing entry for this machine is removed first, so the list keeps at most one
            // entry per machine ID.
            if (oldInfo != null)
            {
                certInfoList.Remove(oldInfo);
            }

            //D2Sに保存されているデータとマシンから受信したデータを比較する
            ResourceList particular = new ResourceList();
            // Filters RegisteredTable on the Machineid column to find this machine's stored row.
            particular.Data.Add(new ResourceList.Resource()
            {
                Title = MACHINEID_COLUMN,
                DataType = "TEXT",
                Data = receiveInfo.Machineid
            });

            var result = await _accessor.ReadData(REGISTERED_TABLE_NAME, particular);
            var data = result.FirstOrDefault();
            // A machine with no stored row gets no entry. A row without a TLSCertHash column makes
            // First throw, and ExecuteTLSCheck catches that per printer.
            if (data != null)
            {
                var certHash = data.Data.First(data => data.Title == TLSCERTHASH_COLUMN).Data?.ToString() ?? string.Empty;
                // A mismatch adds an entry; a stored null counts as an empty hash. NeedToCheck
                // carries over from the removed entry and otherwise defaults to true. Example:
                // stored hash X, printer reports Y, no earlier entry, so an entry with hash Y and
                // NeedToCheck true is added. Equal hashes leave the machine out of the list.
                if (receiveInfo.CertHash != certHash)
                {
                    //D2sの情報と比較して、CertHashの値が違う場合、証明書が欠けていると判断して、次の処理を行う。
                    certInfoList.Add(new PrinterCommander.MachineCertInfo
                    {
                        Machineid = receiveInfo.Machineid,
                        Issuer = receiveInfo.Issuer,
                        Subject = receiveInfo.Subject,
                        CertHash = receiveInfo.CertHash,
                        NeedToCheck = oldInfo?.NeedToCheck ?? true,
                    });
                }
            }
            return certInfoList;
        }

        /// <summary>
        /// サブスクリプション更新
        /// </summary>
        /// <returns>サブスクリプション</returns>
        private async Task<JObject> GetSubscriptionByD2C()
        {
            // The response holds the plan as a JSON string under content, which is parsed a second
            // time into a JObject. A missing response, a missing key or content that is not a JSON
            // object all give an empty JObject, never null.
            var result = await ConnectHubInfo.GetSubscription(_eventSchedulerInitializer.GetD2CInvokeFunction());
            if (result != null && result.ContainsKey("content"))
            {
                var subscPlan = JsonParser.ToObject<string>(result["content"]) ?? String.Empty;
                return JsonParser.DeserializeObject<JObject>(subscPlan) ?? new();
            }
            else
            {
                return new();
            }
        }

        /// <summary>
        /// Runs immediately, then every 86,400,000 ms (24 hours). Exceptions are swallowed, so one
        /// failed check does not stop the loop.
        /// </summary>
        private async Task PeriodicSubscCheck()
        {
            while (true)
            {
                try
                {
                    await ExecuteSubscCheck();
                }
                catch
                {
                    // ignored
                }
                await Task.Delay(86400000); // 探索は86400000ミリ秒(1day)ごとに行います
            }
        }

        /// <summary>
        /// サブスクチェック
        /// </summary>
        private async Task ExecuteSubscCheck()
        {
            var subsc = await GetSubscriptionByD2C();
            if (subsc == null) return;
            // The printer models get the plan first, then each loaded module, and the account's
            // plan is updated last.
            foreach (var item in _eventSchedulerInitializer.GetPrinterCommanderInstance().PrinterList)
            {
                item.Value.NotifySubscription(subsc);
            }

            foreach (var dll in _eventSchedulerInitializer.GetDllManagerInstance().moduleList)
            {
                if (dll != null)
                {
                    // The method is found by reflection on the module's runtime type, and modules
                    // without it are skipped. An exception from one module leaves the pass before
                    // the account plan is stored, and PeriodicSubscCheck swallows it.
                    var method = dll?.GetType().GetMethod("NotifySubscription");
                    if (method != null)
                    {
                        method.Invoke(dll, new object[] { subsc });
                    }
                }
            }
            _eventSchedulerInitializer.GetAccountManagerInterface().SubscriptionPlan = subsc;
            Utility.Log.logger.Info($"Change subscription. Plan : {subsc}");
        }

        /// <summary>
        /// WhatsNew情報確認
        /// </summary>
        private async Task PeriodicWhatsNewCheck()
        {
            while (true)
            {
                // Waits first, because CHECK_INFORMATION already ran a check during startup; after
                // that it repeats every 24 hours.
                await Task.Delay(86400000); // 24時間ごとに行います
                try
                {
                    await ExecuteWhatsNewCheck(_language);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// WhatsNewチェック
        /// </summary>
        /// <param name="language">言語</param>
        private async Task ExecuteWhatsNewCheck(string language)
        {
            // WhatsNew情報のリンク取得
            var whatsNewUrl = await WhatsNew.GetWhatsNewLink(language, _eventSchedulerInitializer.GetD2CInvokeFunction());
            // With an empty link there is nothing to compare, so neither the flag nor the stored
            // hash changes.
            if (!string.IsNullOrEmpty(whatsNewUrl))
            {
                // Starts from the stored hash, so a failed or timed-out download compares equal
                // and counts as no news.
                var currentHash = whatsNewHash;
                // リンクからファイルを取得(Connect release noteの更新確認用)
                try
                {
                    // Each check uses its own HttpClient with a 10-second timeout, and only a hash
                    // of the release-note text is kept.
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(10.0);
                    currentHash = HashGenerator.GenerateHash(await client.GetStringAsync(whatsNewUrl));
                }
                catch (Exception)
                {
                    // ハッシュ値は変わらなかったとみなして処理を完了する
                }
                // ハッシュ値が変わっていれば更新ありとする
                if (whatsNewHash != currentHash)
                {
                    // A changed hash stores the new link and hash and raises IsExistedNews. An
                    // unchanged hash clears the flag, and clearing raises no notification.
                    WhatsNewUrl = whatsNewUrl;
                    whatsNewHash = currentHash;
                    IsExistedNews = true;
                }
                else
                {
                    IsExistedNews = false;
                }

                // Saved on every check that got a link, so news already reported is not reported
                // again after a restart.
                _userPrefsInitializer.SetPreferences("WhatsNewHash", currentHash);
            }
        }

        /// <summary>
        /// Sets IsExistsVWBackupNotifs from the backup settings table. It becomes true when the
        /// table is missing or lacks any of the three auto-backup rows, and false when all three
        /// rows exist or when reading fails.
        /// </summary>
        public async Task CheckVWBackupAutoSaveSettings()
        {
            // Builds three separate filters on the Name column, one for each auto-backup setting.
            var settingParticular = new ResourceList.Resource()
            {
                Title = "Name",
                DataType = "TEXT",
                Data = COLUMN_ENABLEAUTOBACKUP
            };
            var setting_particular = new ResourceList();
            setting_particular.Data.Add(settingParticular);


            var jobParticular = new ResourceList.Resource()
            {
                Title = "Name",
                DataType = "TEXT",
                Data = COLUMN_ENABLEAUTOJOBBACKUP
            };
            var job_particular = new ResourceList();
            job_particular.Data.Add(jobParticular);

            var jobImageParticular = new ResourceList.Resource()
            {
                Title = "Name",
                DataType = "TEXT",
                Data = COLUMN_ENABLEAUTOJOBBACKUP_IMAGE
            };
            var job_image_particular = new ResourceList();
            job_image_particular.Data.Add(jobImageParticular);


            try
            {
                // A missing table raises the notice without reading anything.
                var backupTableExists = await _accessor.IsExistedTable(BACKUP_TABLE_NAME);
                if (!backupTableExists)
                {
                    IsExistsVWBackupNotifs = true;
                    return;
                }

                var settingData = await _accessor.ReadData(BACKUP_TABLE_NAME, setting_particular);
                var jobData = await _accessor.ReadData(BACKUP_TABLE_NAME, job_particular);
                var jobImageData = await _accessor.ReadData(BACKUP_TABLE_NAME, job_image_particular);

                // Only whether the three rows exist is checked, not the values they hold.
                var isExistBackupTableItems = settingData.Count != 0 && jobData.Count != 0 && jobImageData.Count != 0;
                if (isExistBackupTableItems)
                {
                    IsExistsVWBackupNotifs = false;
                }
                else
                {
                    IsExistsVWBackupNotifs = true;
                }
            }
            catch (Exception)
            {
                // A read error suppresses the notice rather than showing it.
                IsExistsVWBackupNotifs = false;
            }
        }
        #endregion  // Periodic Process

        #region Splash Process

        #region Load Hub Settings

        /// <summary>
        /// ConnectHub3.HubSetting欄のロード
        /// </summary>
        private async Task LoadHubSettings()
        {
            // Makes sure HubSettingsTable exists, reads every row into the cached settings,
            // and creates a row for each setting type that has none.
            var createResources = new ResourceList();
            var setResources = new ResourceList();
            var resources = new ResourceList();

            // Column definitions for Initialize: Type goes in the first list, and Value and
            // ChangeDateTime in the second.
            createResources.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_TYPE,
                DataType = "TEXT",
                Data = string.Empty
            });

            setResources.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_VALUE,
                DataType = "TEXT",
                Data = string.Empty
            });
            setResources.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_CHANGE_DATETIME,
                DataType = "TEXT",
                Data = Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now)
            });
            // HubSetting欄テーブル作成
            await _accessor.Initialize(TABLE_HUB_SETTING, createResources, setResources);

            // 設定値をテーブルから取得して変数に格納
            var result = await _accessor.ReadData(TABLE_HUB_SETTING, resources);
            // Types still in this list after the read have no row yet.
            var typeList = new List<string>() { TYPE_AUTO_FOUND_DEVICE_LIST, TYPE_PINNED_PRINTERS, TYPE_AUTO_REGISTER };
            foreach (var item in result)
            {
                // Missing columns or null values read as empty strings, so a row with an unknown
                // or empty Type falls through the switch unused.
                var type = (item.Data.Find(x => x.Title == COLUMN_TYPE)?.Data?.ToString() ?? string.Empty);
                var value = (item.Data.Find(x => x.Title == COLUMN_VALUE)?.Data?.ToString() ?? string.Empty);

                switch (type)
                {
                    // 検出済みDevice情報
                    case TYPE_AUTO_FOUND_DEVICE_LIST:
                        _autoFoundDevices = Convert.ToString(value);
                        // If a type has two rows, the later row's value wins, and the second
                        // Remove does nothing.
                        typeList.Remove(TYPE_AUTO_FOUND_DEVICE_LIST);
                        break;
                    // ピン留めプリンタ情報
                    case TYPE_PINNED_PRINTERS:
                        _pinnedPrinters = value;
                        typeList.Remove(TYPE_PINNED_PRINTERS);
                        break;
                    // 自動登録設定
                    case TYPE_AUTO_REGISTER:
                        _isAutoRegisterEnable = value == bool.TrueString;
                        typeList.Remove(TYPE_AUTO_REGISTER);
                        break;
                }
            }

            // Typeに設定値が無かったらレコードを新たに作成する
            foreach (var type in typeList)
            {
                switch (type)
                {
                    // 検出済みDevice情報
                    case TYPE_AUTO_FOUND_DEVICE_LIST:
                        // New rows store the field's current value, which is still its initial
                        // value because no row was read for it.
                        await CreateHubSettings(TYPE_AUTO_FOUND_DEVICE_LIST, this._autoFoundDevices.ToString());
                        break;
                    // ピン留めプリンタ情報
                    case TYPE_PINNED_PRINTERS:
                        await CreateHubSettings(TYPE_PINNED_PRINTERS, this._pinnedPrinters);
                        break;
                    // 自動登録設定
                    case TYPE_AUTO_REGISTER:
                        await CreateHubSettings(TYPE_AUTO_REGISTER, this._isAutoRegisterEnable.ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// ConnectHubの橋渡し機能の情報を更新
        /// </summary>
        /// <param name="type">更新対象のType</param>
        /// <param name="value">更新内容</param>
        public async Task UpdateHubSettings(string type, string value)
        {
            // Overwrites Value and stamps ChangeDateTime on the row whose Type matches.
            // LoadHubSettings creates that row at startup when it is missing.
            var resource = new ResourceList();
            resource.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_VALUE,
                DataType = "TEXT",
                Data = value
            });
            resource.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_CHANGE_DATETIME,
                DataType = "TEXT",
                Data = Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now),
            });

            var particular = new ResourceList();
            particular.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_TYPE,
                DataType = "TEXT",
                Data = type
            });

            await _accessor.UpdateData(TABLE_HUB_SETTING, particular, resource);
        }

        /// <summary>
        /// Hubの機能の情報設定を追加
        /// </summary>
        /// <param name="type">追加対象のType</param>
        /// <param name="value">更新内容</param>
        private async Task CreateHubSettings(string type, string value)
        {
            // Inserts a row with Type, Value and the current timestamp. LoadHubSettings calls it
            // only for types that had no row.
            var resource = new ResourceList();
            resource.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_TYPE,
                DataType = "TEXT",
                Data = type
            });
            resource.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_VALUE,
                DataType = "TEXT",
                Data = value
            });
            resource.Data.Add(new ResourceList.Resource()
            {
                Title = COLUMN_CHANGE_DATETIME,
                DataType = "TEXT",
                Data = Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now)
            });
            await _accessor.CreateData(TABLE_HUB_SETTING, resource);
        }
        #endregion //Load Hub Settings

        #region Account Check

        /// <summary>
        /// Cloud update.
        /// </summary>
        private async Task<bool> IsSignIn()
        {
            // When offline, the check counts as signed in so startup can continue without the
            // cloud.
            if (!OnlineMode)
            {
                return true;
            }
            var account = _eventSchedulerInitializer.GetAccountManagerInterface();
            // サインイン状態をチェック
            var status = await account.CompanyContext();
            // The sign-in flag from the account's CompanyContext decides the result.
            return status.IsSignin;
        }

        /// <summary>
        /// ConnectHub最新バージョン確認
        /// </summary>
        private async Task CheckHubLatest()
        {
            // Offline leaves IsExistsLatestCunnectHubVersion at its previous value.
            if (OnlineMode)
            {
                IsExistsLatestCunnectHubVersion = await Cloud.API.ConnectHubVersionChecker.CheckHubUpdate(_d2CInvoke, _connectHubVersion);
            }
        }

        #endregion // AcountCheck

        #region CheckCertificate

        /// <summary>
        /// ルート証明書の存在チェック
        /// </summary>
        private bool CheckCertificate()
        {
            // The root certificate is identified by this fixed thumbprint.
            var certThumbPrint = "df3c24f9bfd666761b268073fe06d1cc8d4f82a4";
            // Opens the local machine's trusted root store and does not create it if it is absent.
            using X509Store xs = new(StoreName.Root, StoreLocation.LocalMachine);
            xs.Open(OpenFlags.OpenExistingOnly);
            // Keeps only certificates valid at this moment, then matches the thumbprint. An
            // expired root therefore counts as missing.
            if (xs.Certificates.Find(X509FindType.FindByTimeValid, System.DateTime.Now, true) // 期間内
                .Find(X509FindType.FindByThumbprint, certThumbPrint, true).Count == 0)  // 証明書拇印に一致
            {
                return false;
            }

            return true;
        }

        #endregion // Check Certificate

        #region Syncronize Default Dll

        /// <summary>
        /// Syncronize default Dlls.
        /// </summary>
        private async Task<bool> SyncDefaultDll()
        {
            if (!OnlineMode)
            {
                return true;
            }
            // Uses & rather than &&, so the app module sync runs even when the default sync fails;
            // the result is true only if both succeed.
            return (await _eventSchedulerInitializer.GetDllManagerInstance().SyncDefaultDlls()) &
                    (await _eventSchedulerInitializer.GetDllManagerInstance().SyncDefaultAppDlls());
        }

        #endregion // GetDefaultDlls

        #region Printer Commander

        /// <summary>
        /// Initialize PrinterCommanger.
        /// </summary>
        private async Task<bool> InitializePrinterCommander()
        {
            // プリンター数の監視を開始する
            _eventSchedulerInitializer.GetPrinterCommanderInstance().PrinterList.CollectionChanged += PrinterList_CollectionHandler;
            // The collection handler is attached before Initialize, so a printer added during
            // Initialize is already handled.
            return await _eventSchedulerInitializer.GetPrinterCommanderInstance().Initialize();
        }

        #region Initialize Printer

        /// <summary>
        /// Handles only Add actions: it hooks property changes on the new printer model and flags
        /// the nickname loop.
        /// </summary>
        private void PrinterList_CollectionHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                if (sender is ObservableDictionary<string, PrinterModel> dic)
                {
                    // Finds the added model by mapping NewStartingIndex back to its key.
                    var model = dic[dic.GetKeyFromIndex(e.NewStartingIndex) ?? ""];
                    model.PropertyChanged += Model_PropertyChanged;

                    // PeriodicNicknameCheck picks this up within a minute.
                    bAddedPrinterModel = true;
                }
            }
        }
        /// <summary>
        /// Acts only when a printer's ConnectionSettings becomes Static or Dynamic, and only once
        /// per machine ID. It sends Initialize and then Sync.
        /// </summary>
        private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ConnectionSettings")
            {
                if (sender is PrinterModel printer)
                {
                    if (printer.ConnectionSettings == PrinterConnectSettingsEnum.Static ||
                        printer.ConnectionSettings == PrinterConnectSettingsEnum.Dynamic)
                    {
                        try
                        {
                            // The initialized list makes these requests one-shot per machine.
                            // DeletePrinter removes the ID, so a printer that is removed and added
                            // again gets initialized again.
                            if (_initializedPrinterList.Contains(printer.MachineID))
                            {
                                return;
                            }
                            _initializedPrinterList.Add(printer.MachineID);

                            // Initialize
                            var initRequest = JsonParser.FromObject<JObject>(new RequestJsonModel
                            {
                                Key = RequestJsonModel.REQUEST_KEYS.COMMAND,
                                Value = new JObject() { { "type", "Initialize" } },
                            });

                            if (initRequest != null)
                            {
                                // Initialize is sent before Sync, without a callback.
                                printer.Request(initRequest, null);
                            }

                            // Sync
                            var dataRequest = JsonParser.FromObject<JObject>(new RequestJsonModel
                            {
                                Key = RequestJsonModel.REQUEST_KEYS.COMMAND,
                                Value = new JObject() { { "type", "Sync" } },
                            });

                            if (dataRequest != null)
                            {
                                // Printers of the two listed types get Sync without tracking. All
                                // others are tracked in synchronizingPrinters until their Sync
                                // callback reports success.
                                if (printer.PrinterType.ToUpper() != "RDGPRINT" && printer.PrinterType != "RDGBULK")
                                {
                                    // Each tracked printer resets the shared countdown to 300, so
                                    // ConnectionCheck keeps waiting up to 300 seconds after the
                                    // most recent tracked printer.
                                    syncTimeout = SYNC_TIMEOUT_SEC;
                                    synchronizingPrinters.TryAdd(printer.MachineID, printer);
                                    // Success removes the printer from tracking. On failure it
                                    // stays until ConnectionCheck times out or the printer is
                                    // deleted.
                                    void callback(bool result, JObject? args)
                                    {
                                        if (result)
                                        {
                                            synchronizingPrinters.TryRemove(printer.MachineID, out PrinterModel? _);
                                        }
                                    }
                                    printer.Request(dataRequest, callback);
                                    // Only the first tracked printer starts ConnectionCheck, and
                                    // the flag is never reset, so the report runs once per
                                    // instance; printers tracked while it waits join the same
                                    // wait.
                                    if (firstPrinterAdded)
                                    {
                                        firstPrinterAdded = false;
                                        // Runs in the background without being awaited, so the
                                        // property-change handler returns at once.
                                        Task.Run(async () => await ConnectionCheck());
                                    }
                                }
                                else
                                {
                                    printer.Request(dataRequest, null);
                                }
                            }
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }
        }

        #endregion // Initialize Printer

        /// <summary>
        /// プリンター削除した時に初期化済プリンターリストから対象プリンターを削除
        /// </summary>
        /// <param name="deleteMachineid">削除対象のmachineid</param>
        public bool DeletePrinter(string deleteMachineid)
        {
            try
            {
                // ConcurrentBag cannot remove a chosen item, so the bag is cleared and refilled
                // with every other ID. The method returns true whether or not the ID was present,
                // and false only when an exception occurs.
                if (_initializedPrinterList.Contains(deleteMachineid))
                {
                    ConcurrentBag<string> pendList = new();
                    // 削除対象以外のプリンターを格納する
                    foreach (var machineid in _initializedPrinterList)
                    {
                        if (machineid != deleteMachineid)
                        {
                            pendList.Add(machineid);
                        }
                    }

                    // 初期化プリンターリストをクリア
                    _initializedPrinterList.Clear();
                    // 初期化プリンターリストを詰め直す
                    foreach (var pend in pendList)
                    {
                        _initializedPrinterList.Add(pend);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }

        }

        #endregion // Printer Commander

        /// <summary>
        /// TCPとUDP接続状態チェック
        /// </summary>
        private async Task ConnectionCheck()
        {
            // Checks once a second while tracked printers are still syncing. Each tick lowers
            // syncTimeout, so with 300 the wait ends after about 300 ticks even if some printer
            // never finishes. Printers deleted from the list are dropped from tracking.
            while (!synchronizingPrinters.IsEmpty)
            {
                await Task.Delay(1000);
                if (--syncTimeout <= 0)
                {
                    break;
                }

                foreach (KeyValuePair<string, PrinterModel> item in synchronizingPrinters)
                {
                    if (!_eventSchedulerInitializer.GetPrinterCommanderInstance().PrinterList.ContainsKey(item.Key))
                    {
                        synchronizingPrinters.TryRemove(item.Key, out PrinterModel? _);
                    }
                }
            }

            // Sends the sign-in info again once the wait ends, before the connection report.
            await ConnectHubInfo.PutConnectHubSigninInfo(_connectHubVersion, _d2CInvoke);

            PrinterCommander printerCommander = _eventSchedulerInitializer.GetPrinterCommanderInstance();

            // プリンタ数ゼロチェック
            if (printerCommander.PrinterList.Count == 0)
            {
                // No report is uploaded when the printer list is empty.
                return;
            }

            // TCP.UDP接続状況調査
            bool anyTcpWorks = false;
            bool anyUdpWorks = false;

            foreach (var printer in printerCommander.PrinterList)
            {
                // For each printer, tcpWorks is true when its status is anything but Error, and
                // udpWorks is true when it is not in the list of printers whose sync failed. The
                // totals OR these values over all printers, and IsFailedUDPConnection is set once a
                // printer has tcpWorks true while its sync has failed.
                var tcpWorks = printer.Value.ConnectionStatus != PrinterConnectStatusEnum.Error;
                var udpWorks = !synchronizingPrinters.ContainsKey(printer.Key);
                if (tcpWorks && !udpWorks && !IsFailedUDPConnection)
                {
                    IsFailedUDPConnection = true;
                }
                anyTcpWorks |= tcpWorks;
                anyUdpWorks |= udpWorks;
            }

            if (!anyTcpWorks)
            {
                Utility.Log.logger.Info("TCP connection is not working.");
            }

            if (!anyUdpWorks)
            {
                Utility.Log.logger.Info("UDP connection is not working.");
            }

            // Uploads the two combined flags through the cloud call.
            await ConnectHubInfo.UploadRegisterInfo(anyTcpWorks, anyUdpWorks, _d2CInvoke);
        }

        #endregion // Splash Process

        #region Events

        /// <summary>
        /// ConnectHubの最新バージョンがあるか
        /// </summary>
        private bool _isExistsLatestCunnectHubVersion = false;
        /// <summary>
        /// Notifies only on a change. CheckHubLatest sets it.
        /// </summary>
        public bool IsExistsLatestCunnectHubVersion
        {
            get => _isExistsLatestCunnectHubVersion;
            set
            {
                if (_isExistsLatestCunnectHubVersion != value)
                {
                    _isExistsLatestCunnectHubVersion = value;
                    RaisePropertyChanged("IsExistsLatestCunnectHubVersion");
                }
            }
        }

        /// <summary>
        /// Default Dllに最新バージョンがあるか
        /// </summary>
        private bool _isExistsLatestDllVersion = false;
        /// <summary>
        /// Notifies only on a change. PeriodicDllVersionCheck sets it from the negated result of
        /// CheckDllLatest.
        /// </summary>
        public bool IsExistsLatestDllVersion
        {
            get => _isExistsLatestDllVersion;
            set
            {
                if (_isExistsLatestDllVersion != value)
                {
                    _isExistsLatestDllVersion = value;
                    RaisePropertyChanged("IsExistsLatestDllVersion");
                }
            }
        }

        /// <summary>
        /// 検出済みDevice一覧
        /// </summary>
        private string _autoFoundDevices = string.Empty;
        /// <summary>
        /// A different value is written to the AutoFoundDeviceList row in HubSettingsTable and then
        /// announced; assigning the same value does nothing.
        /// </summary>
        public string AutoFoundDevices
        {
            get => _autoFoundDevices;
            set
            {
                // 値が同じなら何もしない
                if (value == _autoFoundDevices) return;
                _autoFoundDevices = value;
                UpdateHubSettings(TYPE_AUTO_FOUND_DEVICE_LIST, value?.ToString() ?? string.Empty);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// UDPの接続状態が正常かどうか
        /// </summary>
        private bool _isFailedUDPConnection = false;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public bool IsFailedUDPConnection
        {
            get => _isFailedUDPConnection;
            set
            {
                _isFailedUDPConnection = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// ピン留めプリンタ
        /// </summary>
        private string _pinnedPrinters = string.Empty;
        /// <summary>
        /// A changed value is written to the PinnedPrinters row; this setter raises no
        /// PropertyChanged.
        /// </summary>
        public string PinnedPrinters
        {
            get => _pinnedPrinters;
            set
            {
                if (value == _pinnedPrinters) return;
                _pinnedPrinters = value;
                UpdateHubSettings(TYPE_PINNED_PRINTERS, value.ToString());
            }
        }

        /// <summary>
        /// 自動登録設定 (stored as "True"/"False" in the AutoRegisterEnable row)
        /// </summary>
        private bool _isAutoRegisterEnable = false;
        /// <summary>
        /// A changed value is written to the AutoRegisterEnable row and then announced.
        /// </summary>
        public bool IsAutoRegisterEnable
        {
            get => _isAutoRegisterEnable;
            set
            {
                if (value == _isAutoRegisterEnable) return;
                _isAutoRegisterEnable = value;
                UpdateHubSettings(TYPE_AUTO_REGISTER, value.ToString());
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// ConnectHub バージョン情報
        /// </summary>
        private Version? _connectHubVersion;

        /// <summary>
        /// ConnectHubのバージョンを取得
        /// </summary>
        public Version? ConnectHubVersion
        {
            get => _connectHubVersion;
            private set
            {
                if (_connectHubVersion != value)
                {
                    _connectHubVersion = value;
                }
            }
        }

        #region Printer sync and news state

        /// <summary>
        /// 初期化要求を送信済みのプリンタのmachineidのリスト
        /// </summary>
        private ConcurrentBag<string> _initializedPrinterList = [];

        /// <summary>
        /// syncを使用してデータ取得できなかったプリンターのリスト
        /// </summary>
        private ConcurrentDictionary<string, PrinterModel> synchronizingPrinters = new ConcurrentDictionary<string, PrinterModel>();

        /// <summary>
        /// WhatsNewのハッシュ値
        /// </summary>
        private string whatsNewHash = string.Empty;

        /// <summary>
        /// Synchronizing の Timeout カウント
        /// </summary>
        private int syncTimeout = SYNC_TIMEOUT_SEC;

        /// <summary>
        /// プリンター登録時の初回フラグ
        /// </summary>
        private bool firstPrinterAdded = true;

        /// <summary>
        /// 言語
        /// </summary>

        private string _language = "en-US";

        /// <summary>
        /// プリンター機種登録フラグ
        /// </summary>
        private bool bAddedPrinterModel = false;

        /// <summary>
        /// WhatsNewのUrl
        /// </summary>
        private string _whatsNewUrl = string.Empty;

        /// <summary>
        /// Whats New Url information
        /// </summary>
        public string WhatsNewUrl
        {
            // Set only by ExecuteWhatsNewCheck when the release-note hash changes, and it raises
            // no notification; its value is current when IsExistedNews is raised.
            get => _whatsNewUrl;
            private set
            {
                _whatsNewUrl = value;
            }
        }

        /// <summary>
        /// WhatsNewの更新があるか
        /// </summary>
        private bool _isExistedNews = false;
        /// <summary>
        /// Notifies only when set to true; setting it to false is silent.
        /// </summary>
        public bool IsExistedNews
        {
            get => _isExistedNews;
            set
            {
                _isExistedNews = value;
                if (value is true)
                {
                    RaisePropertyChanged("IsExistedNews");
                }
            }
        }
        #endregion


        /// <summary>
        /// VWバックアップ自動保存機能で、データを手動リカバリする操作になるかどうかのフラグ
        /// </summary>
        private bool _isExistsVWBackupNotifs = false;
        /// <summary>
        /// Notifies on every set, including unchanged values. CheckVWBackupAutoSaveSettings sets it
        /// during startup.
        /// </summary>
        public bool IsExistsVWBackupNotifs
        {
            get => _isExistsVWBackupNotifs;
            set
            {
                _isExistsVWBackupNotifs = value;
                RaisePropertyChanged("IsExistsVWBackupNotifs");
            }
        }
        #endregion
    }
}
