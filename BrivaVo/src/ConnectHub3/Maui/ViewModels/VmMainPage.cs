/*
 * Drives the hub's main screen. It mirrors the printer commander's registered printers into list
 * items, splits them into pinned and unpinned lists and a carousel with a selected, previous and
 * next printer, and scales every layout size by the display density. Initialize must run once
 * after construction: it subscribes to scheduler, commander and account events, builds the lists,
 * decides whether the window stays hidden in the tray, and starts a background network and USB
 * search whose new finds are offered in a popup. The view supplies behaviour through the public
 * Action and Func properties, so most commands set flags and call those delegates.
 * PrinterListItemList, SelectedIndex, OverviewFocused and pinnedKeys are the state shared across
 * the methods.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Input;

using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

using Newtonsoft.Json.Linq;

using BrivaVo.CommonUtility;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.Services;
using BrivaVo.ConnectHub3.Maui.Utility;
using static BrivaVo.ConnectHub3.Maui.Utility.Styles;
using BrivaVo.ConnectHub3.Maui.ViewModels.MainPage;
using BrivaVo.ConnectHub3.Maui.Views;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels;

public partial class VmMainPage : ViewModel
{
    /// <summary>
    /// Commander resolved in the constructor. Changes to its properties are watched for certificate
    /// confirmations.
    /// </summary>
    private readonly PrinterCommander _printerCommander;
    /// <summary>
    /// Localized search-box placeholder, loaded in Initialize. UpdatePrinterList treats a keyword
    /// equal to it like an empty keyword, so the placeholder text never filters printers out.
    /// </summary>
    private string _defaultSearchBoxText;
    private readonly ResourceManager _resourceManager;
    /// <summary>
    /// Settings key under which the comma-joined machine IDs of pinned printers are saved on every
    /// list update.
    /// </summary>
    private const string COLUMN_PINNED_PRINTERS = "PinnedPrinters";
    /// <summary>
    /// Settings key for the comma-joined machine IDs already seen by auto search, so later searches
    /// don't offer them again.
    /// </summary>
    private const string TYPE_AUTO_FOUND_DEVICE_LIST = "AutoFoundDeviceList";
    /// <summary>
    /// Density last applied by UpdateContentsSize. It starts at 1, which leaves the base sizes
    /// unscaled.
    /// </summary>
    private double _density = 1;
    /// <summary>
    /// Set at the very end of Initialize. The scheduler handler ignores news and backup notices
    /// until then, because Initialize checks both itself.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Tray service from the service provider. If it is not registered, IsSilentMode changes do
    /// nothing.
    /// </summary>
    private ITrayService? _trayService;

    /// <summary>
    /// Machine IDs of pinned printers, read once from the scheduler's comma-separated setting. Null
    /// or empty gives an empty list, and "a,b" gives ["a","b"]. UpdatePrinterList writes the list
    /// back and uses it to split pinned from unpinned items.
    /// </summary>
    public List<string> pinnedKeys = DIContainer.EventSchedulerInstance().PinnedPrinters is null or "" ?
               new List<string>() : DIContainer.EventSchedulerInstance().PinnedPrinters!.Split(',').ToList() ?? new List<string>();
    /// <summary>
    /// Last search keyword. Passing null to UpdatePrinterList reuses it, so a refresh caused by a
    /// printer change keeps the current filter.
    /// </summary>
    private string currentKeyword = String.Empty;
    /// <summary>
    /// Master list with one item per registered printer that is not force-disconnected, kept sorted
    /// by machine ID. The carousel, pinned and unpinned lists are all taken from it.
    /// </summary>
    private List<PrinterListItem> PrinterListItemList = new List<PrinterListItem>();

    /// <summary>
    /// Time the reboot warning was last shown or dismissed. The hourly loop shows the warning again
    /// once 24 hours have passed since then.
    /// </summary>
    private DateTimeOffset _lastNotifiedDatetime = DateTimeOffset.Now;
    /// <summary>
    /// Background reminder loop. Once it is non-null, a later DLL-update notice does not start a
    /// second loop.
    /// </summary>
    private Task? AutoUpdateTask;
    /// <summary>
    /// True while the update details window is open. ShowUpdateDetails sets it, the window's close
    /// callback clears it, and while it is true the reboot warning is not shown.
    /// </summary>
    private bool _isOpenedUpdateWindow;
    /// <summary>
    /// Passed to the activation popup so both see the same flag. It keeps the popup from being
    /// shown twice.
    /// </summary>
    private readonly BoolWrapper _isShownVWActivationPopup = new BoolWrapper();

    #region Commands

    /// <summary>
    /// Command taking a machine ID, built in the constructor. The context menu's Pin entry uses it.
    /// </summary>
    public ICommand ListItemPinnedCommand { get; private set; }
    public ICommand ListItemUnPinnedCommand { get; private set; }
    /// <summary>
    /// Opens a module's sub view through OpenOverView. The context menu uses it for modules that
    /// have a window.
    /// </summary>
    public ICommand OpenSubModuleCommand { get; private set; }

    /// <summary>
    /// Passed as the close callback to the settings and register windows, list items and default
    /// apps. Clearing OverviewFocused lets another pane open.
    /// </summary>
    [RelayCommand]
    public void CloseOverView()
    {
        OverviewFocused = false;
    }

    /// <summary>
    /// Hides the account pane, then asks the account manager to sign out. The page switch happens
    /// in SignOutHandler, which Initialize registers for sign-out notifications.
    /// </summary>
    [RelayCommand]
    public async Task SignOutClicked()
    {
        AccountIsFocused = false;
        await DIContainer.AccountManagerInstance().SignOut();
    }

    [RelayCommand]
    public void DefaultAppClicked()
    {
        DefaultAppFocused = !DefaultAppFocused;
    }

    /// <summary>
    /// Ignores clicks while the default-app pane is closed. Otherwise it runs the app's icon action
    /// and closes the pane.
    /// </summary>
    [RelayCommand]
    public void DefaultAppInvoked(PrinterListItem.ModuleListItem item)
    {
        if (DefaultAppFocused)
        {
            item.AppIconClicked();
            DefaultAppFocused = !DefaultAppFocused;
        }
    }

    [RelayCommand]
    public void AccountClicked()
    {
        AccountIsFocused = !AccountIsFocused;
    }

    /// <summary>
    /// A click outside the account pane always closes it, whereas AccountClicked toggles it.
    /// </summary>
    [RelayCommand]
    public void AccountOtherClick()
    {
        AccountIsFocused = false;
    }

    /// <summary>
    /// Opens settings only when no overview pane is open. The factory gets CloseOverView as its
    /// close callback and returns true when a window was created. Only then, and only if
    /// MainPageOverviewContentView is set, is the pane shown and OverviewFocused raised.
    /// </summary>
    [RelayCommand]
    public void SettingClicked()
    {
        if (!OverviewFocused)
        {
            if (CreateSettingsWindow?.Invoke(CloseOverView) == true)
            {
                if (MainPageOverviewContentView != null)
                {
                    ShowOverviewContentView?.Invoke(MainPageOverviewContentView);
                    OverviewFocused = true;
                }
            }
        }
    }

    /// <summary>
    /// Switches to list mode and hides every carousel arrow, side preview and the "n / m" counter.
    /// The list binds to PrinterListForShowing and PrinterListForShowingPinned.
    /// </summary>
    [RelayCommand]
    public void ListClicked()
    {
        CarouselView = false;
        ListView = true;
        InitializeButtonColor();
        IsVisiblePrevMachineButton = false;
        IsVisibleNextMachineButton = false;
        IsVisiblePrevMachine = false;
        IsVisibleNextMachine = false;
        IsVisibleMachineCount = false;
    }

    /// <summary>
    /// Hides the carousel when there are no printers. Otherwise the arrows and side previews follow
    /// SelectedIndex: at 0 only "next" shows, and only with two or more printers; at the last index
    /// only "previous" shows; in between both show. Example: with 3 printers and SelectedIndex 1,
    /// both arrows and both previews are visible.
    /// </summary>
    [RelayCommand]
    public void CarouselClicked()
    {
        CarouselView = true;
        ListView = false;
        InitializeButtonColor();
        if (PrinterListForCarousel.Count < 1)
        {
            IsVisibleCarouselView = false;
            return;
        }
        IsVisibleCarouselView = true;
        if (SelectedIndex == 0)
        {
            IsVisiblePrevMachineButton = false;
            IsVisibleNextMachineButton = PrinterListForCarousel.Count > 1;
            IsVisiblePrevMachine = false;
            IsVisibleNextMachine = PrinterListForCarousel.Count > 1;
        }
        else if (SelectedIndex == PrinterListForCarousel.Count - 1)
        {
            IsVisiblePrevMachineButton = PrinterListForCarousel.Count != 0;
            IsVisibleNextMachineButton = false;
            IsVisiblePrevMachine = PrinterListForCarousel.Count > 1;
            IsVisibleNextMachine = false;
        }
        else
        {
            IsVisiblePrevMachineButton = PrinterListForCarousel.Count > 1;
            IsVisibleNextMachineButton = PrinterListForCarousel.Count > 1;
            IsVisiblePrevMachine = PrinterListForCarousel.Count > 1;
            IsVisibleNextMachine = PrinterListForCarousel.Count > 1;
        }
        IsVisibleMachineCount = true;
    }

    /// <summary>
    /// Same pattern as SettingClicked, but for the register-printer window. Nothing happens while
    /// another pane is open or when the factory returns false.
    /// </summary>
    [RelayCommand]
    public void AddDeviceClicked()
    {
        if (!OverviewFocused)
        {
            if (CreateRegisterPrinterWindow?.Invoke(CloseOverView) == true)
            {
                if (MainPageOverviewContentView != null)
                {
                    ShowOverviewContentView?.Invoke(MainPageOverviewContentView);
                    OverviewFocused = true;
                }
            }
        }
    }

    /// <summary>
    /// Moves the carousel one printer back through SetShowItem.
    /// </summary>
    [RelayCommand]
    public void PrevClicked()
    {
        SetShowItem(false);
    }

    [RelayCommand]
    public void NextClicked()
    {
        SetShowItem(true);
    }

    /// <summary>
    /// Finds the list item whose machine ID matches the selected carousel printer and stores its
    /// settings view as the overview content. It shows that view only if no pane is already open.
    /// The stored view is replaced even when a pane stays open.
    /// </summary>
    [RelayCommand]
    private void OpenMachineSettings()
    {
        if (SelectedMachineItem == null) return;
        MainPageOverviewContentView = PrinterListItemList.Find(item => item.Machineid == SelectedMachineItem.GetPrinterModel().MachineID)?.SettingsView;
        if (!OverviewFocused && MainPageOverviewContentView != null)
        {
            ShowOverviewContentView?.Invoke(MainPageOverviewContentView);
            OverviewFocused = true;
        }
    }

    /// <summary>
    /// List-mode counterpart of OpenMachineSettings. The printer model comes from the context
    /// menu's command parameter instead of the carousel selection.
    /// </summary>
    [RelayCommand]
    private void OpenMachineSettingsForList(PrinterModel model)
    {
        MainPageOverviewContentView = PrinterListItemList.Find(item => item.Machineid == model.MachineID)?.SettingsView;
        if (!OverviewFocused && MainPageOverviewContentView != null)
        {
            ShowOverviewContentView?.Invoke(MainPageOverviewContentView);
            OverviewFocused = true;
        }
    }

    /// <summary>
    /// Starts the firmware update of the selected carousel printer. When nothing is selected,
    /// nothing happens.
    /// </summary>
    [RelayCommand]
    private void OpenFirmwareUpdate()
    {
        SelectedMachineItem?.FirmwareUpdateClicked();
    }

    /// <summary>
    /// Marks the update window as open before showing it, so the reboot reminder stays quiet.
    /// CloseUpdateWindow is handed over as the callback that clears the mark.
    /// </summary>
    [RelayCommand]
    public void ShowUpdateDetails()
    {
        _isOpenedUpdateWindow = true;
        ShowUpdateWindow?.Invoke(CloseUpdateWindow);
    }

    /// <summary>
    /// Firmware update for the printer chosen from the list's context menu. A null item is ignored.
    /// </summary>
    [RelayCommand]
    public void OpenFirmwareUpdateForList(PrinterListItem item)
    {
        item?.FirmwareUpdateClicked();
    }

    #endregion Commands

    #region Binding

    /// <summary>
    /// Setting the name also derives CompanyIconText from its first two characters: "Abcd" gives
    /// "Ab", and a one-character name is kept whole. An empty name sends the app to the welcome
    /// page.
    /// </summary>
    public string CompanyName
    {
        get
        {
            return _companyName;
        }
        set
        {
            _companyName = value;
            OnPropertyChanged("CompanyName");
            int length = CompanyName.Length < 2 ? CompanyName.Length : 2;
            CompanyIconText = CompanyName.Substring(0, length);
            if (string.IsNullOrEmpty(value)) SwitchPage?.Invoke("//WelcomePage");
        }
    }
    private string _companyName = string.Empty;

    /// <summary>
    /// An empty address also switches to the welcome page, as CompanyName does.
    /// </summary>
    public string Email
    {
        get
        {
            return _email;
        }
        set
        {
            _email = value;
            OnPropertyChanged("Email");
            if (string.IsNullOrEmpty(value)) SwitchPage?.Invoke("//WelcomePage");
        }
    }
    private string _email = string.Empty;

    /// <summary>
    /// True closes the main window through the tray service, and false reopens it. No change
    /// notification is raised. Initialize sets it to true only when nothing needs the user's
    /// attention.
    /// </summary>
    public bool IsSilentMode
    {
        get { return _isSilentMode; }
        set
        {
            _isSilentMode = value;
            if (_isSilentMode)
            {
                _trayService?.CloseWindow();
            }
            else
            {
                _trayService?.OpenWindow();
            }
        }
    }
    bool _isSilentMode = false;

    /// <summary>
    /// Shown when the scheduler reports a newer hub or DLL version, and hidden again when the flag
    /// clears.
    /// </summary>
    [ObservableProperty]
    private bool _isVisibleUpdateNotification;
    [ObservableProperty]
    private object _detailsButtonColor = Colors.Transparent;
    [ObservableProperty]
    private object _addDeviceButtonColor = Colors.Transparent;
    [ObservableProperty]
    private object _addDeviceTextColor = Colors.Transparent;
    [ObservableProperty]
    private ImageSource? _addDeviceIcon;
    [ObservableProperty]
    private bool _addDeviceEnable = true;
    [ObservableProperty]
    private object _userSettingsButtonColor = Colors.Transparent;
    [ObservableProperty]
    private string _companyIconText = string.Empty;
    [ObservableProperty]
    private object _accountIconColor = Colors.Green;
    [ObservableProperty]
    private bool _overviewFocused;
    [ObservableProperty]
    private bool _defaultAppFocused;
    [ObservableProperty]
    private bool _accountIsFocused;
    /// <summary>
    /// Unpinned items for the list view. The property is assigned a new list rather than changed in
    /// place, so the generated setter notifies the binding.
    /// </summary>
    [ObservableProperty]
    private List<PrinterListItem> _printerListForShowing = new List<PrinterListItem>();
    /// <summary>
    /// Pinned items for the list view. Every item of PrinterListItemList is in exactly one of this
    /// list and PrinterListForShowing.
    /// </summary>
    [ObservableProperty]
    private List<PrinterListItem> _printerListForShowingPinned = new List<PrinterListItem>();
    /// <summary>
    /// Carousel source, set to PrinterListItemList whenever the set of printers changes. Its
    /// indices therefore follow machine-ID order.
    /// </summary>
    [ObservableProperty]
    private List<PrinterListItem> _printerListForCarousel = new List<PrinterListItem>();
    [ObservableProperty]
    private bool _listEnable = true;
    [ObservableProperty]
    private bool _carouselView;
    /// <summary>
    /// Starts in list mode, but Initialize switches to the carousel.
    /// </summary>
    [ObservableProperty]
    public bool _listView = true;
    [ObservableProperty]
    private string _signOutText = "Sign out";
    [ObservableProperty]
    private object _carouselViewButtonColor = Colors.Transparent;
    [ObservableProperty]
    private object _listViewButtonColor = Colors.Transparent;
    [ObservableProperty]
    private object _nextMachineButtonColor = Colors.Transparent;
    [ObservableProperty]
    private object _prevMachineButtonColor = Colors.Transparent;
    [ObservableProperty]
    private object _signOutButtonColor = Colors.Transparent;
    [ObservableProperty]
    private bool _isVisibleCarouselView = true;
    /// <summary>
    /// "position / total" text. For example, SelectedIndex 1 out of five printers shows "2 / 5".
    /// </summary>
    [ObservableProperty]
    private string _machineCount = string.Empty;
    [ObservableProperty]
    private bool _isVisibleMachineCount = true;
    /// <summary>
    /// Zero-based position of SelectedMachineItem in PrinterListForCarousel. Nothing here clamps
    /// it, and the arrows are hidden at both ends.
    /// </summary>
    [ObservableProperty]
    private int _selectedIndex = 0;
    /// <summary>
    /// Neighbours of the selected printer. They are null at the ends of the carousel or when there
    /// is at most one printer.
    /// </summary>
    [ObservableProperty]
    private PrinterListItem? _prevMachineItem;
    [ObservableProperty]
    private PrinterListItem? _selectedMachineItem;
    [ObservableProperty]
    private PrinterListItem? _nextMachineItem;
    [ObservableProperty]
    private bool _isVisiblePrevMachineButton = true;
    [ObservableProperty]
    private bool _isVisibleNextMachineButton = true;
    [ObservableProperty]
    public ImageSource? _mainMachineImage;
    [ObservableProperty]
    public string _mainMachineDisplayName = string.Empty;
    [ObservableProperty]
    public IconData? _mainMachineConnectStatusIcon;
    [ObservableProperty]
    private bool _isExistNotification = true;
    [ObservableProperty]
    private string _printerStatus = string.Empty;
    [ObservableProperty]
    private string _modelName = string.Empty;
    [ObservableProperty]
    private string _serialNumber = string.Empty;
    [ObservableProperty]
    private string _firmwareVersion = string.Empty;
    [ObservableProperty]
    private string _ipAddress = string.Empty;
    [ObservableProperty]
    private bool _isNeedFirmwareUpdate;
    [ObservableProperty]
    private bool _isEnableFirmwareUpdate = true;
    [ObservableProperty]
    private bool _isShowIpAddress = true;
    [ObservableProperty]
    private bool _settingsEnable = true;
    [ObservableProperty]
    private object _defaultAppButtonColor = Colors.Transparent;
    [ObservableProperty]
    private ObservableCollection<PrinterListItem.ModuleListItem> _defaultAppList = new ObservableCollection<PrinterListItem.ModuleListItem>();
    [ObservableProperty]
    private object _settingsButtonColor = Colors.Transparent;
    [ObservableProperty]
    private object _firmwareUpdateButtonColor = Colors.Transparent;
    [ObservableProperty]
    private ObservableCollection<PrinterListItem.ModuleListItem> _moduleList = new ObservableCollection<PrinterListItem.ModuleListItem>();
    [ObservableProperty]
    private bool _isVisibleStatusIcon = true;
    [ObservableProperty]
    public ImageSource? _prevMachineImage;
    [ObservableProperty]
    public string _prevMachineDisplayName = string.Empty;
    [ObservableProperty]
    public IconData? _prevMachineConnectStatusIcon;
    [ObservableProperty]
    private bool _isVisiblePrevMachine;
    [ObservableProperty]
    public ImageSource? _nextMachineImage;
    [ObservableProperty]
    public string _nextMachineDisplayName = string.Empty;
    [ObservableProperty]
    public IconData? _nextMachineConnectStatusIcon;
    [ObservableProperty]
    private bool _isVisibleNextMachine;
    /// <summary>
    /// The sizes below are base values for density 1. UpdateContentsSize replaces them with values
    /// divided by the current density.
    /// </summary>
    [ObservableProperty]
    private double _mainMachineSize = 250;
    [ObservableProperty]
    public double _mainMachineInfoViewArea = 250;
    [ObservableProperty]
    private double _textSizeLL = 30;
    [ObservableProperty]
    private double _textSizeL = 25;
    [ObservableProperty]
    private double _textSizeM = 20;
    [ObservableProperty]
    private double _textSizeS = 15;
    [ObservableProperty]
    private double _machineInfoIconSize = 30;
    [ObservableProperty]
    private double _submoduleIconSize = 40;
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
    private double _subMachineHeight = 140;
    [ObservableProperty]
    private double _subMachineWidth = 140;
    [ObservableProperty]
    private double _subMachineName = 100;
    /// <summary>
    /// These margins are rebuilt from the spacing values in UpdateContentsSize, so they track the
    /// density too.
    /// </summary>
    [ObservableProperty]
    private Thickness _margin1 = new Thickness(0, 0, 10, 0);
    [ObservableProperty]
    private Thickness _margin2 = new Thickness(0, 0, 0, 10);
    [ObservableProperty]
    private Thickness _margin3 = new Thickness(20, 0, 0, 0);
    [ObservableProperty]
    private Thickness _margin4 = new Thickness(30, 5, 0, 0);
    [ObservableProperty]
    private Thickness _margin5 = new Thickness(0, 3, 3, 0);
    [ObservableProperty]
    private double _searchFormWidth = 600;
    [ObservableProperty]
    private double _searchFormFontSize = 20;
    [ObservableProperty]
    private double _machineListItemSize = 245;
    [ObservableProperty]
    private double _notifyBadgeSize = 8;
    [ObservableProperty]
    private double _connectionIconSize = 25;
    [ObservableProperty]
    private double _fontSize = 16;
    [ObservableProperty]
    private double _accountViewHeight = 150;
    [ObservableProperty]
    private double _accountViewWidth = 350;
    [ObservableProperty]
    private double _accountIconCornerRadius = 25;
    [ObservableProperty]
    private double _buttonHeight = 30;
    [ObservableProperty]
    private double _buttonWidth = 100;
    [ObservableProperty]
    private Thickness _margin6 = new Thickness(20, 30);
    [ObservableProperty]
    private Thickness _margin7 = new Thickness(100, 30, 20, 0);
    [ObservableProperty]
    private Thickness _margin8 = new Thickness(100, 55, 20, 0);
    [ObservableProperty]
    private Thickness _margin9 = new Thickness(10, 20);
    [ObservableProperty]
    private double _defaultAppViewHeight = 180;
    [ObservableProperty]
    private double _defaultAppViewWidth = 250;
    [ObservableProperty]
    private Thickness _defaultAppMargin = new Thickness(10, 10);

    #endregion

    /// <summary>
    /// Only resolves services and builds the pin, unpin and sub-module commands. All event wiring
    /// and data loading wait for Initialize.
    /// </summary>
    public VmMainPage()
    {
        _trayService = ServiceProvider.GetService<ITrayService>();
        _printerCommander = DIContainer.PrinterCommanderInstance();
        _resourceManager = new ResourceManager(typeof(Resources));
        ListItemPinnedCommand = new Command<string>(ListItemPinned);
        ListItemUnPinnedCommand = new Command<string>(ListItemUnPinned);
        OpenSubModuleCommand = new Command<PrinterListItem.ModuleListItem>(OpenSubModule);
    }
    /// <summary>
    /// Starts in carousel mode. Each handler is removed before it is added, so a repeated call does
    /// not subscribe twice. isSilent starts true and is cleared by any reason to show the
    /// window: no printers, a printer needing a Utility submodule, news, a newer hub version or a
    /// pending backup notice. Its final value becomes IsSilentMode.
    /// </summary>
    public async Task Initialize()
    {
        CarouselView = true;
        ListView = false;
        IsVisiblePrevMachineButton = false;
        IsVisibleNextMachineButton = true;

        bool isSilent = true;
        DIContainer.EventSchedulerInstance().PropertyChanged -= EventScheduler_PropertyChanged;
        DIContainer.EventSchedulerInstance().PropertyChanged += EventScheduler_PropertyChanged;
        _printerCommander.PropertyChanged -= PrinterCommander_PropertyChanged;
        _printerCommander.PropertyChanged += PrinterCommander_PropertyChanged;

        CompanyContext cc = await DIContainer.AccountManagerInstance().CompanyContext();
        CompanyName = cc.CompanyName;
        cc = await DIContainer.AccountManagerInstance().CompanyContext();
        Email = cc.EmailAddress;
        // Registers the handlers that react to sign-out and subscription-plan changes for the rest
        // of the session.
        DIContainer.AccountManagerInstance().AddSignOutNotification(SignOutHandler);
        DIContainer.AccountManagerInstance().AddSubscriptionPlanChangedNotification(SubscriptionPlanChangedHandler);

        DIContainer.PrinterCommanderInstance().PrinterList.CollectionChanged -= PrinterList_CollectionChanged;
        DIContainer.PrinterCommanderInstance().PrinterList.CollectionChanged += PrinterList_CollectionChanged;
        // Must be loaded before the first UpdatePrinterList call, because the filter compares the
        // keyword to this text.
        _defaultSearchBoxText = GetLocalizedString("SearchBox");

        // Add-device text and icon are chosen once from the theme at start-up. Later theme changes
        // do not update them here.
        AddDeviceTextColor = Application.Current?.RequestedTheme == AppTheme.Dark ? Colors.White : Colors.Black;
        AddDeviceIcon = Application.Current?.RequestedTheme == AppTheme.Dark ?
            ImageSource.FromStream(() => new MemoryStream(Resources.Icon_Plus_White)) :
            ImageSource.FromStream(() => new MemoryStream(Resources.Icon_Plus_Black));
        // An empty keyword shows every printer. The lists are built first, then index 0 is
        // selected and the main, previous and next details are filled in.
        await UpdatePrinterList(string.Empty);
        SetPrinterListItem(0);
        SetMainMachineParameter(SelectedMachineItem);
        SetPrevMachineParameter(PrevMachineItem);
        SetNextMachineParameter(NextMachineItem);
        UpdateCarouselContents();

        // With no printers, or with a printer whose model lists a Utility submodule, the window
        // must stay visible.
        if (PrinterListItemList.Count == 0 || HasMachineNeededUtility())
        {
            isSilent = false;
        }

        if (DIContainer.EventSchedulerInstance().IsExistedNews)
        {
            isSilent = false;
            ShowWhatsNew?.Invoke(DIContainer.EventSchedulerInstance().WhatsNewUrl);
        }

        // Scales the layout for the display the window is on now.
        UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);

        DetailsButtonColor = Colors.White;
        if (DIContainer.EventSchedulerInstance().IsExistsLatestCunnectHubVersion)
        {
            IsVisibleUpdateNotification = true;
            isSilent = false;
        }
        // Reconnects the printers SignOut disconnected: every DisConnect printer is set to Connect.
        // SignOut makes the same call with the arguments the other way round.
        DIContainer.PrinterCommanderInstance().ChangeAllPrinterConnectSetting(PrinterConnectSettingsEnum.DisConnect, PrinterConnectSettingsEnum.Connect);
        // 以下の場合は、メイン画面を表示する
        // ・VersaWorksBackupの場合
        // ・autoSave設定通知ありの場合
        if (IsEnableVWBackupModule(DIContainer.AccountManagerInstance().SubscriptionPlan)
            && DIContainer.EventSchedulerInstance().IsExistsVWBackupNotifs)
        {
            // A pending backup notice keeps the window visible. The popup guards itself against a
            // second showing.
            isSilent = false;
            await ShowActivateVWBackupPopup();
        }

        IsSilentMode = isSilent;
        // The search is not awaited, so Initialize finishes while mDNS and USB discovery still
        // run.
        _ = AutoSearchDeviceTask();
        // Builds the default-app pane from the module versions' keys. Only names containing ".dll"
        // are kept, and duplicates are skipped: keys "A.dll" and "A.json" give one item. Each item
        // gets the cloud D2CInvoke delegate and the SQLite accessor as arguments, plus the open
        // and close overview callbacks.
        if (DIContainer.DLLManagerInstance().defaultAppModuleVersions != null)
        {
            ObservableCollection<PrinterListItem.ModuleListItem> tempCollection = new();
            List<string> dllFilenames = new();
            foreach (string moduleFilename in DIContainer.DLLManagerInstance().defaultAppModuleVersions!.Keys)
            {
                if (moduleFilename.Contains(".dll") && !dllFilenames.Contains(moduleFilename))
                {
                    PrinterListItem.ModuleListItem item = new(moduleFilename,
                        new object[] { (Func<JObject, Task<JObject?>>)DIContainer.CloudUploaderInstance("default").D2CInvoke, DIContainer.SQLiteAccessorInstance() },
                        OpenOverView,
                        CloseOverView);
                    item.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
                    tempCollection.Add(item);
                    dllFilenames.Add(moduleFilename);
                }
            }
            // Replaces the whole collection, so the binding sees one change instead of one per
            // added item.
            DefaultAppList.Clear();
            DefaultAppList = tempCollection;
        }
        // Set last, so scheduler notices about news or backups are handled by the event handler
        // only after Initialize has made its own checks.
        _isInitialized = true;
    }

    /// <summary>
    /// UpdatePrinterList is not awaited, but everything up to its settings save runs synchronously.
    /// The carousel list is therefore already rebuilt when the index below is chosen. The printer
    /// to show is the added one on Add, the one before the old position on Remove, and otherwise
    /// the previously selected machine.
    /// </summary>
    private void PrinterList_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // プリンターのパラメータを最新に更新
        _ = UpdatePrinterList(null);
        // 変更したプリンタの情報を表示中のプリンタに更新
        int showingMachineIndex = 0;
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
            // プリンターが追加された場合は、そのプリンターに表示を切り替える
            if (sender is IEnumerable<ObservableKeyValuePair<string, PrinterModel>> machineItems)
            {
                // Reads the added entry from the sender by its index and looks up its key in the
                // sorted carousel. If the printer is not listed, for example because it is
                // force-disconnected, GetSelectedMachineIndex falls back to the current
                // SelectedIndex.
                var addMachineItem = machineItems.ElementAt(e.NewStartingIndex);
                showingMachineIndex = GetSelectedMachineIndex(addMachineItem.Key);
            }
        }
        else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
        {
            // プリンターが削除された場合は、そのプリンターの前のプリンターに表示を切り替える
            if (SelectedIndex == 0)
            {
                // Removing while the first printer is shown keeps index 0. With no printers left,
                // SetPrinterListItem clears the selection.
                showingMachineIndex = 0;
            }
            else
            {
                // Steps back one position: a view at index 3 moves to 2.
                showingMachineIndex = SelectedIndex - 1;
            }
        }
        else
        {
            // 選択中のプリンターの情報を前回と同じものに表示を切り替える
            showingMachineIndex = GetSelectedMachineIndex(SelectedMachineItem?.Machineid);
        }
        // Reselects and refreshes the main, previous and next details and the arrow visibility for
        // the chosen index.
        SetPrinterListItem(showingMachineIndex);
        SetMainMachineParameter(SelectedMachineItem);
        SetPrevMachineParameter(PrevMachineItem);
        SetNextMachineParameter(NextMachineItem);

        UpdateCarouselContents();
    }
    /// <summary>
    /// Dispatches on the changed property's name. Newer hub or DLL versions show the banner and
    /// bring the window back. A DLL update also starts the reboot reminder, unless one is already
    /// running or the update window is open.
    /// </summary>
    private async void EventScheduler_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // バージョンアップ通知関連
        if (e.PropertyName == "IsExistsLatestCunnectHubVersion")
        {
            if (((EventScheduler?)sender)?.IsExistsLatestCunnectHubVersion == true)
            {
                IsVisibleUpdateNotification = true;
                IsSilentMode = false;
            }
            else
            {
                IsVisibleUpdateNotification = false;
            }
        }
        if (e.PropertyName == "IsExistsLatestDllVersion")
        {
            if (((EventScheduler?)sender)?.IsExistsLatestDllVersion == true)
            {
                IsVisibleUpdateNotification = true;
                IsSilentMode = false;
                if (AutoUpdateTask == null && !_isOpenedUpdateWindow)
                {
                    CreateRebootWarningWindow();
                }
            }
            else
            {
                IsVisibleUpdateNotification = false;
            }
        }

        // 新着情報関連
        if (e.PropertyName == "IsExistedNews")
        {
            // Returning here ends the whole handler. This is harmless because the later checks are
            // for other property names.
            if (_isInitialized == false) return;
            if (((EventScheduler?)sender)?.IsExistedNews == true)
            {
                IsSilentMode = false;
                ShowWhatsNew?.Invoke(DIContainer.EventSchedulerInstance().WhatsNewUrl);
            }
        }

        // VersaWorksBackup関連
        if (e.PropertyName == "IsExistsVWBackupNotifs")
        {
            // Before initialization, backup notices are left to Initialize, which shows the popup
            // itself when they are already pending.
            if (_isInitialized == false) return;
            if (((EventScheduler?)sender)?.IsExistsVWBackupNotifs == true)
            {
                await ShowActivateVWBackupPopup();
            }
        }
    }

    /// <summary>
    /// Whenever the restricted-certificate list changes, it opens a confirmation window for every
    /// entry still flagged for checking, passing the entry serialized as a JObject.
    /// </summary>
    private void PrinterCommander_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "MyRestrictedCerts")
        {
            foreach (var certInfo in _printerCommander.MyRestrictedCerts)
            {
                if (certInfo.NeedToCheck)
                {
                    ShowCertConfirmWindow?.Invoke(JObject.FromObject(certInfo));
                }
            }
        }
    }

    /// <summary>
    /// Searches with mDNS first and then, on Windows only, through the known USB drivers. It
    /// filters the results against the saved search history and shows the popup only when unseen
    /// printers remain.
    /// </summary>
    private async Task AutoSearchDeviceTask()
    {
        // 探し
        List<VmAutoSearchDevicePopup.CandidatePrinter> candidatePrinterList = new List<VmAutoSearchDevicePopup.CandidatePrinter>();

        // mDNSでプリンタを探す
        candidatePrinterList = await SearchPrinterByMDNS();

        // USB名を使用してUSBドライバでプリンタを探す
        if (OperatingSystem.IsWindows())
        {
            var tempList = await SearchPrinterByUSBDrivers();
            foreach (var value in tempList)
            {
                candidatePrinterList.Add(value);
            }
        }
        // 重複削除
        candidatePrinterList = CompareAutoSearchHistory(candidatePrinterList);

        if (candidatePrinterList.Any())
        {
            ShowPopup?.Invoke(new AutoSearchDevicePopup(candidatePrinterList));
        }
    }

    /// <summary>
    /// Drops candidates found in earlier runs, then saves the old IDs plus the new candidates plus
    /// the registered printers, without duplicates. Example: history "A, B", candidates A and C,
    /// registered D: the popup offers C and "A,B,C,D" is saved. Each printer is therefore offered
    /// once.
    /// </summary>
    private List<VmAutoSearchDevicePopup.CandidatePrinter> CompareAutoSearchHistory(List<VmAutoSearchDevicePopup.CandidatePrinter> candidates)
    {
        // 余計な空白を削除してスプリット
        List<string> foundedDevices = DIContainer.EventSchedulerInstance()?.AutoFoundDevices
            .Split(',')
            .Select(device => device.Trim())
            .ToList() ?? new List<string>();
        // 探しているプリンタに見つかった前回プリンタが含まれている場合は削除
        candidates.RemoveAll(candidate => foundedDevices.Contains(candidate.Machineid));
        // 今回見つかったプリンタを追加
        foundedDevices.AddRange(candidates.Select(candidate => candidate.Machineid));
        // プリンタコントローラー内のプリンタ情報追加
        List<string>? machineIds = DIContainer.PrinterCommanderInstance()?.PrinterList.Keys.ToList();
        if (machineIds != null)
        {
            foundedDevices.AddRange(machineIds);
        }

        // 前回見つけたプリンタとして保存
        DIContainer.EventSchedulerInstance()?.UpdateHubSettings(
            TYPE_AUTO_FOUND_DEVICE_LIST,
            string.Join(',', foundedDevices.Distinct())
            );

        // A printer reported by both mDNS and USB keeps only its first entry, which is the mDNS
        // one because it was added first.
        return candidates.DistinctBy(candidate => candidate.Machineid).ToList();
    }

    /// <summary>
    /// Keeps only JObject results whose "result" parses as true and that carry the required fields.
    /// Printers already registered are skipped, and the rest are deduplicated and sorted by machine
    /// ID.
    /// </summary>
    private async Task<List<VmAutoSearchDevicePopup.CandidatePrinter>> SearchPrinterByMDNS()
    {
        var printers = await DIContainer.DLLManagerInstance().EVLEBEXSearchBymDNS();
        List<VmAutoSearchDevicePopup.CandidatePrinter> tempList = new List<VmAutoSearchDevicePopup.CandidatePrinter>();

        foreach (var printer in printers)
        {
            if (printer is JObject machine)
            {
                if (machine.TryGetValue("result", out JToken? result) && bool.TryParse(result.ToString(), out var parsedResult) && parsedResult
                    && machine.TryGetValue("machineid", out JToken? machineidJToken) && machineidJToken != null
                    && machine.TryGetValue("version", out JToken? versionJToken) && versionJToken != null
                    && machine.TryGetValue("dllname", out JToken? dllnameJToken) && dllnameJToken != null
                    && machine.TryGetValue("ipaddress", out JToken? ipaddressJToken) && ipaddressJToken != null
                    && machine.TryGetValue("istls", out JToken? isTlsJToken) && dllnameJToken != null
                    && machine.TryGetValue("issuer", out JToken? issuerJToken) && dllnameJToken != null
                    && machine.TryGetValue("subject", out JToken? subjectJToken) && dllnameJToken != null
                    && machine.TryGetValue("certhash", out JToken? certhashJToken) && certhashJToken != null)
                {
                    string machineid = machineidJToken.ToString();
                    string version = versionJToken.ToString();
                    string dllname = dllnameJToken.ToString();
                    string ipaddress = ipaddressJToken.ToString();
                    // A "istls" value that cannot be parsed leaves isTls false.
                    bool.TryParse(isTlsJToken.ToString(), out var isTls);
                    string issuer = issuerJToken.ToString();
                    string subject = subjectJToken.ToString();
                    string certhash = certhashJToken.ToString();

                    if (!DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid))
                    {
                        tempList.Add(new VmAutoSearchDevicePopup.CandidatePrinter(machineid, version, dllname, ipaddress, isTls, issuer, subject, certhash));
                    }
                }
            }
        }

        return tempList.DistinctBy(printer => printer.Machineid).OrderBy(printer => printer.Machineid).ToList();
    }

    /// <summary>
    /// Queries each known USB driver name in turn, one await after another. The driver's symbolic
    /// name goes where mDNS candidates carry the IP address, TLS is false and the certificate
    /// fields are empty.
    /// </summary>
    private async Task<List<VmAutoSearchDevicePopup.CandidatePrinter>> SearchPrinterByUSBDrivers()
    {
        List<string> driverNames = DIContainer.DLLManagerInstance().USBDriverList();
        List<VmAutoSearchDevicePopup.CandidatePrinter> tempList = new List<VmAutoSearchDevicePopup.CandidatePrinter>();
        foreach (var driverName in driverNames)
        {
            var result = await DIContainer.DLLManagerInstance().USBSearchPrinterByDriverName(driverName);
            if (result.result && result.machineid != null && result.version != null && result.dllname != null && result.symbolicname != null)
            {
                string machineid = result.machineid;
                string version = result.version;
                string dllname = result.dllname;
                string symbolicname = result.symbolicname;

                if (!DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid))
                {
                    tempList.Add(new VmAutoSearchDevicePopup.CandidatePrinter(machineid, version, dllname, symbolicname, false, "", "", ""));
                }
            }
        }

        return tempList.DistinctBy(printer => printer.Machineid).OrderBy(printer => printer.Machineid).ToList();
    }

    public Popup? MainPagePopup { get; set; }
    /// <summary>
    /// Pane content read by SettingClicked and AddDeviceClicked. The machine-settings commands set
    /// it to the chosen printer's settings view.
    /// </summary>
    public ContentView? MainPageOverviewContentView { get; set; }
    private void OpenSubModule(PrinterListItem.ModuleListItem module)
    {
        OpenOverView?.Invoke(module.SubModuleContentView);
    }

    /// <summary>
    /// Hands the machine ID to the view's AddPinnedKey. This class does not change pinnedKeys here
    /// itself.
    /// </summary>
    public void ListItemPinned(string machineid)
    {
        AddPinnedKey?.Invoke(machineid);
    }

    public void ListItemUnPinned(string machineid)
    {
        RemovePinnedKey?.Invoke(machineid);
    }

    /// <summary>
    /// Adds items for registered printers that are not force-disconnected and removes items whose
    /// printer is no longer registered. An item whose printer later becomes force-disconnected
    /// stays. The visible lists are replaced only when membership changed or changedPinned is set.
    /// Then the keyword filter is applied, the pins are saved and the sizes are rescaled.
    /// </summary>
    public async Task UpdatePrinterList(string? keyword = null, bool changedPinned = false)
    {
        // Null keeps the current filter, while an empty string clears it.
        if (keyword == null)
        {
            keyword = currentKeyword;
        }
        currentKeyword = keyword;

        bool updated = false;
        // 登録済みかつリスト未追加のプリンターをリストに追加
        foreach (var printer in DIContainer.PrinterCommanderInstance().PrinterList.Values.OrderBy(x => x.MachineID))
        {
            if (printer.ConnectionSettings != PrinterConnectSettingsEnum.FORCE_DISCONNECT)
            {
                if (!PrinterListItemList.Select(x => x.Machineid).Contains(printer.MachineID))
                {
                    PrinterListItem listItem = new PrinterListItem(printer, OpenOverView, CloseOverView, ShowCarouselFromList, ReloadCarouselView);
                    PrinterListItemList.Add(listItem);
                    updated = true;
                }
            }
        }

        // 未登録のプリンターをリストから削除する
        List<string> removedMachineKeys = new List<string>();
        foreach (var listitem in PrinterListItemList)
        {
            if (!DIContainer.PrinterCommanderInstance().PrinterList.Values.Select(x => x.MachineID).Contains(listitem.Machineid))
            {
                removedMachineKeys.Add(listitem.Machineid);
            }
        }
        foreach (var machineid in removedMachineKeys)
        {
            var deleted = PrinterListItemList.Find(item => item.Machineid == machineid);
            if (deleted != null)
            {
                PrinterListItemList.Remove(deleted);
                updated = true;
            }
        }
        // Creates a new sorted list on every call. The carousel keeps its older reference until
        // the next membership change reassigns it.
        PrinterListItemList = PrinterListItemList.OrderBy(item => item.Machineid).ToList();

        if (updated)
        {
            PrinterListForCarousel = PrinterListItemList;
            PrinterListForShowingPinned = PrinterListItemList.FindAll(item => this.pinnedKeys.Contains(item.Machineid));
            PrinterListForShowing = PrinterListItemList.FindAll(item => !this.pinnedKeys.Contains(item.Machineid));
        }

        // Repartitions after a pin change even when no printer was added or removed.
        if(changedPinned)
        {
            PrinterListForShowingPinned = PrinterListItemList.FindAll(item => this.pinnedKeys.Contains(item.Machineid));
            PrinterListForShowing = PrinterListItemList.FindAll(item => !this.pinnedKeys.Contains(item.Machineid));
        }

        // リストのkeywordに含まれていないプリンターの表示を切る
        if (string.IsNullOrEmpty(keyword) || keyword == _defaultSearchBoxText)
        {
            // An empty keyword or the placeholder text shows every item.
            PrinterListItemList.ForEach(item => item.IsShowList = true);
        }
        else
        {
            // Case-insensitive substring match on the display name or the machine ID. For example,
            // "ab" matches the name "Lab-1".
            PrinterListItemList.ForEach(item => item.IsShowList = item.DisplayName.ToLower().Contains(keyword.ToLower(), StringComparison.Ordinal) || item.Machineid.ToLower().Contains(keyword.ToLower(), StringComparison.Ordinal));
        }

        //pinnedの更新
        var pinnedString = pinnedKeys.Count > 0 ? string.Join(",", pinnedKeys.ToArray()) : string.Empty;
        // Saves the pins on every call, even when they did not change. An empty list is saved as
        // an empty string.
        await DIContainer.EventSchedulerInstance().UpdateHubSettings(COLUMN_PINNED_PRINTERS, pinnedString);
        // Rescales because newly created list items still carry unscaled heights.
        UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
    }

    /// <summary>
    /// Builds the right-click menu from the control's BindingContext, which must be a
    /// PrinterListItem. Pin or UnPin depends on which list holds the machine now. Settings always
    /// appears, Firmware Update only when it is supported and the printer is registered, and then
    /// one entry per module that has a window. If building fails midway, the catch swallows the
    /// error and the entries added so far are still attached below.
    /// </summary>
    public void CreateContextMenuForMachine(ImageButton control)
    {
        // コンテキストメニュー作成
        MenuFlyout ctxmenu = new MenuFlyout();
        try
        {
            var printerListItem = (PrinterListItem)control.BindingContext;
            var machineid = printerListItem.Machineid;
            if (PrinterListForShowing.Any(item => item.Machineid == machineid))
            {
                ctxmenu.Add(new MenuFlyoutItem()
                {
                    Text = "Pin",
                    Command = ListItemPinnedCommand,
                    CommandParameter = machineid
                });
            }
            else if (PrinterListForShowingPinned.Any(item => item.Machineid == machineid))
            {
                ctxmenu.Add(new MenuFlyoutItem()
                {
                    Text = "UnPin",
                    Command = ListItemUnPinnedCommand,
                    CommandParameter = machineid
                });
            }

            ctxmenu.Add(new MenuFlyoutSeparator());

            ctxmenu.Add(new MenuFlyoutItem()
            {
                Text = "Settings",
                Command = OpenMachineSettingsForListCommand,
                CommandParameter = printerListItem.GetPrinterModel()
            });

            if (printerListItem.IsSupportedFirmwareUpdate() && printerListItem.IsRegistered)
            {
                ctxmenu.Add(new MenuFlyoutItem()
                {
                    Text = "Firmware Update",
                    Command = OpenFirmwareUpdateForListCommand,
                    CommandParameter = printerListItem
                });
            }

            ctxmenu.Add(new MenuFlyoutSeparator());

            foreach (PrinterListItem.ModuleListItem module in printerListItem.ModuleList)
            {
                if (module.SubModule?.HasWindow() == true )
                {
                    ctxmenu.Add(new MenuFlyoutItem()
                    {
                        Text = module.AppMenuString,
                        Command = OpenSubModuleCommand,
                        CommandParameter = module
                    });
                }
            }

            FlyoutBase.SetContextFlyout(control, ctxmenu);
        }
        catch
        {

        }
        FlyoutBase.SetContextFlyout(control, ctxmenu);
    }

    /// <summary>
    /// Looks the key up in the app resources for the default thread UI culture. When that culture
    /// is null, ResourceManager uses the current UI culture. A missing key gives an empty string.
    /// </summary>
    public string GetLocalizedString(string key)
    {
        return _resourceManager.GetString(key, System.Globalization.CultureInfo.DefaultThreadCurrentUICulture) ?? string.Empty;
    }

    /// <summary>
    /// With nothing selected, jumps to the first printer (if any) with the second (if any) as
    /// "next". Otherwise it moves SelectedIndex one step and rebuilds the selection
    /// and arrows. A hidden arrow's leftover highlight colour is cleared before moving.
    /// </summary>
    private void SetShowItem(bool isNext)
    {
        if (SelectedMachineItem == null)
        {
            MachineCount = $"1 / {PrinterListForCarousel.Count}";
            PrevMachineItem = null;
            SelectedMachineItem = PrinterListForCarousel.ElementAtOrDefault(0);
            NextMachineItem = PrinterListForCarousel.ElementAtOrDefault(1);
            SetMainMachineParameter(SelectedMachineItem);
            SetPrevMachineParameter(PrevMachineItem);
            SetNextMachineParameter(NextMachineItem);
        }
        else
        {
            if (isNext)
            {
                if (!IsVisiblePrevMachineButton == true)
                {
                    PrevMachineButtonColor = Colors.Transparent;
                }
                SelectedIndex++;
            }
            else
            {
                if (!IsVisibleNextMachineButton == true)
                {
                    NextMachineButtonColor = Colors.Transparent;
                }
                SelectedIndex--;
            }
            MachineCount = $"{SelectedIndex + 1} / {PrinterListForCarousel.Count}";
            SetPrinterListItem(SelectedIndex);
            SetMainMachineParameter(SelectedMachineItem);
            SetPrevMachineParameter(PrevMachineItem);
            SetNextMachineParameter(NextMachineItem);
            UpdateCarouselContents();
        }
    }

    /// <summary>
    /// Copies the item's values into the flat properties bound by the carousel. Null leaves the
    /// previous values in place. Firmware update is enabled only when the printer supports it and
    /// is registered.
    /// </summary>
    private void SetMainMachineParameter(PrinterListItem? printerItem)
    {
        if (printerItem == null) return;
        MainMachineImage = printerItem.MachineImage;
        MainMachineDisplayName = printerItem.DisplayName;
        MainMachineConnectStatusIcon = printerItem.ConnectStatusIcon;
        IsExistNotification = printerItem.IsExistNotification;
        PrinterStatus = printerItem.PrinterStatus;
        ModelName = printerItem.ModelName;
        SerialNumber = printerItem.SerialNumber;
        FirmwareVersion = printerItem.FirmwareVersion;
        IpAddress = printerItem.IpAddress;
        IsNeedFirmwareUpdate = printerItem.IsNeedFirmwareUpdate;
        IsEnableFirmwareUpdate = printerItem.IsSupportedFirmwareUpdate() ? printerItem.IsRegistered : false;
        IsShowIpAddress = printerItem.IsShowIpAddress;
        SettingsEnable = printerItem.SettingsEnable;
        ModuleList = printerItem.ModuleList;
        IsVisibleStatusIcon = printerItem.IsVisibleStatusIcon;
    }

    /// <summary>
    /// Null clears the preview, so the image, name and icon disappear at the first printer.
    /// </summary>
    private void SetPrevMachineParameter(PrinterListItem? printerItem)
    {
        PrevMachineImage = printerItem?.MachineImage;
        PrevMachineDisplayName = printerItem?.DisplayName ?? string.Empty;
        PrevMachineConnectStatusIcon = printerItem?.ConnectStatusIcon;
    }

    private void SetNextMachineParameter(PrinterListItem? printerItem)
    {
        NextMachineImage = printerItem?.MachineImage;
        NextMachineDisplayName = printerItem?.DisplayName ?? string.Empty;
        NextMachineConnectStatusIcon = printerItem?.ConnectStatusIcon;
    }

    /// <summary>
    /// Null or empty gives 0, a match gives its position, and no match keeps the current
    /// SelectedIndex. Example: carousel [A,B,C] gives 2 for "C"; for "Z" with SelectedIndex 1 it
    /// gives 1.
    /// </summary>
    private int GetSelectedMachineIndex(string? machineid)
    {
        int currentIndex = 0;
        if (string.IsNullOrEmpty(machineid)) return currentIndex;
        foreach (PrinterListItem printerItem in PrinterListForCarousel)
        {
            if (printerItem.Machineid == machineid) return currentIndex;
            currentIndex++;
        }
        return SelectedIndex;
    }

    /// <summary>
    /// Switches to the carousel positioned on the given machine, for example when it is picked from
    /// the list. With no selectable printer the carousel is hidden and the details keep their
    /// previous values.
    /// </summary>
    public void ShowSelectedPrinter(string? machineid)
    {
        SelectedIndex = GetSelectedMachineIndex(machineid);
        SetPrinterListItem(this.SelectedIndex);
        CarouselView = true;
        ListView = false;
        if (SelectedMachineItem == null)
        {
            IsVisibleCarouselView = false;
            return;
        }
        SetMainMachineParameter(SelectedMachineItem);
        SetPrevMachineParameter(PrevMachineItem);
        SetNextMachineParameter(NextMachineItem);
        UpdateCarouselContents();
    }

    /// <summary>
    /// When the carousel is non-empty, index must be within it. With three printers, index 2 gives
    /// previous item 1, no next item and "3 / 3". With no printers the selection becomes null and
    /// the counter reads "1 / 0".
    /// </summary>
    private void SetPrinterListItem(int index)
    {
        var machineItemsCount = PrinterListForCarousel.Count;
        SelectedMachineItem = machineItemsCount != 0 ? PrinterListForCarousel[index] : null;
        SelectedIndex = index;
        MachineCount = $"{index + 1} / {machineItemsCount}";
        if (machineItemsCount > 1)
        {
            if (index == 0)
            {
                PrevMachineItem = null;
                NextMachineItem = PrinterListForCarousel[index + 1];
            }
            else if (index == machineItemsCount - 1)
            {
                PrevMachineItem = PrinterListForCarousel[index - 1];
                NextMachineItem = null;
            }
            else
            {
                PrevMachineItem = PrinterListForCarousel[index - 1];
                NextMachineItem = PrinterListForCarousel[index + 1];
            }
        }
        else // 登録プリンタが1つ以下の場合
        {
            PrevMachineItem = null;
            NextMachineItem = null;
        }
    }

    /// <summary>
    /// Does nothing outside carousel mode. No printers hides the carousel, and one printer shows it
    /// with the counter but no arrows or previews. With more printers, the ends hide the missing
    /// neighbour's arrow and preview.
    /// </summary>
    private void UpdateCarouselContents()
    {
        if (!CarouselView) return;
        var machineItemsCount = PrinterListForCarousel.Count;
        if (machineItemsCount == 0)
        {
            IsVisibleCarouselView = false;
        }
        else if (machineItemsCount == 1)
        {
            IsVisibleCarouselView = true;
            IsVisiblePrevMachine = false;
            IsVisibleNextMachine = false;
            IsVisiblePrevMachineButton = false;
            IsVisibleNextMachineButton = false;
            IsVisibleMachineCount = true;
        }
        else
        {
            IsVisibleCarouselView = true;
            if (SelectedIndex == 0)
            {
                IsVisiblePrevMachine = false;
                IsVisibleNextMachine = true;
                IsVisiblePrevMachineButton = false;
                IsVisibleNextMachineButton = true;
                IsVisibleMachineCount = true;
            }
            else if (SelectedIndex == machineItemsCount - 1)
            {
                IsVisiblePrevMachine = true;
                IsVisibleNextMachine = false;
                IsVisiblePrevMachineButton = true;
                IsVisibleNextMachineButton = false;
                IsVisibleMachineCount = true;
            }
            else
            {
                IsVisiblePrevMachine = true;
                IsVisibleNextMachine = true;
                IsVisiblePrevMachineButton = true;
                IsVisibleNextMachineButton = true;
                IsVisibleMachineCount = true;
            }
        }
    }

    /// <summary>
    /// Refreshes only when the changed machine is the one selected now. Changes to other printers
    /// are ignored here.
    /// </summary>
    public void ReloadCarousel(string? machineid)
    {
        if (!String.IsNullOrEmpty(machineid) && machineid == SelectedMachineItem?.Machineid)
        {
            SetPrinterListItem(this.SelectedIndex);
            SetMainMachineParameter(SelectedMachineItem);
            SetPrevMachineParameter(PrevMachineItem);
            SetNextMachineParameter(NextMachineItem);
            UpdateCarouselContents();
        }
    }

    /// <summary>
    /// Shows the warning at once and starts an endless loop that wakes every hour. After 24 hourly
    /// ticks without another notice or dismissal, at least 24 hours have passed and the warning is
    /// shown again, unless the update window is open. The loop runs on a pool thread and calls the
    /// delegate from there.
    /// </summary>
    private void CreateRebootWarningWindow()
    {
        ShowRebootWarningWindow?.Invoke(this.CancelAutoUpdate);
        _lastNotifiedDatetime = DateTimeOffset.Now;

        // 3600秒ごとに経過時間を見て、一定時間以上経過している場合に再度通知を表示する
        AutoUpdateTask = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(60 * 60 * 1000);
                if (DateTimeOffset.Now.Subtract(_lastNotifiedDatetime).TotalHours >= 24)
                {
                    _lastNotifiedDatetime = DateTimeOffset.Now;
                    if (!_isOpenedUpdateWindow) ShowRebootWarningWindow?.Invoke(this.CancelAutoUpdate);
                }
            }
        });
    }

    /// <summary>
    /// Callback of the warning window. Resetting the clock postpones the next reminder by a full 24
    /// hours.
    /// </summary>
    public void CancelAutoUpdate()
    {
        _lastNotifiedDatetime = DateTimeOffset.Now;
    }
    /// <summary>
    /// Close callback of the update details window. It lets the reboot reminder appear again.
    /// </summary>
    public void CloseUpdateWindow()
    {
        _isOpenedUpdateWindow = false;
    }

    /// <summary>
    /// Clears the highlight of the view-mode and navigation buttons when the mode changes.
    /// </summary>
    private void InitializeButtonColor()
    {
        CarouselViewButtonColor = Colors.Transparent;
        ListViewButtonColor = Colors.Transparent;
        PrevMachineButtonColor = Colors.Transparent;
        NextMachineButtonColor = Colors.Transparent;
    }

    /// <summary>
    /// View-supplied callbacks. Each one is invoked with ?., so an unset delegate makes the
    /// matching action silently do nothing.
    /// </summary>
    public Action<Popup>? ShowPopup { get; set; }

    public Action<Popup>? ClosePopup { get; set; }

    public Action<string>? AddPinnedKey { get; set; }

    public Action<string>? RemovePinnedKey { get; set; }

    public Action<ContentView>? ShowOverviewContentView { get; set; }

    /// <summary>
    /// Returns true when the window was created. Callers mark the overview as focused only in that
    /// case.
    /// </summary>
    public Func<Action, bool>? CreateRegisterPrinterWindow { get; set; }

    public Func<Action, bool>? CreateSettingsWindow { get; set; }

    public Action<ContentView>? OpenOverView { get; set; }

    public Action? CarouselNext { get; set; }

    public Action? CarouselPrev { get; set; }

    public Action<string>? OpenWhatsNewInBrowser { get; set; }

    public Action<AppTheme>? ChangedUserAppTheme { get; set; }

    public Action? OpenMainWindow { get; set; }

    public Action<string>? ShowWhatsNew { get; set; }

    /// <summary>
    /// Both are passed to every PrinterListItem, so items can open the carousel or ask for a reload
    /// by machine ID.
    /// </summary>
    public Action<string>? ShowCarouselFromList { get; set; }

    public Action<string>? ReloadCarouselView { get; set; }

    public Action<string>? SwitchPage { get; set; }

    public Action<Action>? ShowUpdateWindow { get; set; }

    public Action<Action>? ShowRebootWarningWindow { get; set; }

    public Action<JObject>? ShowCertConfirmWindow { get; set; }
    /// <summary>
    /// Acts only when the notification reports that the user is no longer signed in.
    /// </summary>
    private void SignOutHandler(bool isSignIn)
    {
        if (!isSignIn) SignOut();
    }

    /// <summary>
    /// Brings the window back, goes to the welcome page and reverses the connection-setting change
    /// made in Initialize.
    /// </summary>
    private void SignOut()
    {
        IsSilentMode = false;
        SwitchPage?.Invoke("//WelcomePage");
        DIContainer.PrinterCommanderInstance().ChangeAllPrinterConnectSetting(PrinterConnectSettingsEnum.Connect, PrinterConnectSettingsEnum.DisConnect);
    }

    /// <summary>
    /// Forwards the plan JSON to every registered printer model and to every module that accepts
    /// subscription notices. If still signed in, it rechecks the backup auto-save settings. When
    /// the plan includes the backup product and notices are pending, the window is brought back.
    /// </summary>
    private async Task SubscriptionPlanChangedHandler(JObject subsc)
    {
        var machineDict = DIContainer.PrinterCommanderInstance().PrinterList;
        foreach (var machineItem in machineDict)
        {
            machineItem.Value.NotifySubscription(subsc);
        }

        var moduleList = DIContainer.DLLManagerInstance().moduleList;
        foreach (var module in moduleList)
        {
            if (module is CommonUtilityControl subscribableModule)
            {
                subscribableModule.NotifySubscription(subsc);
            }
        }

        if (DIContainer.AccountManagerInstance().IsSignIn)
        {
            // VersaWorksBackupのautoSave設定を受け取っているかチェックする
            await DIContainer.EventSchedulerInstance().CheckVWBackupAutoSaveSettings();
            // VersaWorksBackupのライセンスがあり、autoSave設定通知がある場合はIsSilentModeにしない
            if (IsEnableVWBackupModule(subsc) && DIContainer.EventSchedulerInstance().IsExistsVWBackupNotifs)
            {
                IsSilentMode = false;
            }
        }
    }

    /// <summary>
    /// Returns true only when "products" parses as a list of strings containing the backup
    /// product's identifier. A null plan, a missing key or an unparsable value gives false.
    /// </summary>
    private static bool IsEnableVWBackupModule(JObject? subscriptions)
    {
        if (subscriptions != null)
        {
            if (subscriptions.ContainsKey("products"))
            {
                var products = Common.Utility.JsonParser.ToObject<IEnumerable<string>>(subscriptions["products"]);
                if (products != null)
                {
                    return products.Contains("versaworks-backup");
                }
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// The flag is set before showing, and the popup shares the same flag. The popup is created on
    /// the main thread because the scheduler handler may run elsewhere. If showing throws, the flag
    /// is cleared so a later notice can try again.
    /// </summary>
    private async Task ShowActivateVWBackupPopup()
    {
        // ポップアップを2回表示しない
        if (_isShownVWActivationPopup.Value) return;
        _isShownVWActivationPopup.Value = true;
        try
        {
            await MainThread.InvokeOnMainThreadAsync(
               () =>
               {
                   ActivateVWJobBackupPopup popup = new ActivateVWJobBackupPopup(DIContainer.SQLiteAccessorInstance(), _isShownVWActivationPopup);
                   ShowPopup?.Invoke(popup);
               }
           );
        }
        catch (Exception)
        {
            _isShownVWActivationPopup.Value = false;
        }
    }

    /// <summary>
    /// Divides each base size by the density so the layout keeps its physical size. Density 2 gives
    /// TextSizeL 12.5. From 1.5 upward the main image shrinks by a further 1.2: density 2 gives
    /// 250/2.4 ≈ 104.2, while density 1.25 gives 200.
    /// </summary>
    public void UpdateContentsSize(double density)
    {
        if (density >= 1.5)
        {
            MainMachineSize = 250 / (density * 1.2);
        }
        else
        {
            MainMachineSize = 250 / density;
        }
        MainMachineInfoViewArea = 250 / density;
        TextSizeLL = 30 / density;
        TextSizeL = 25 / density;
        TextSizeM = 20 / density;
        TextSizeS = 15 / density;
        MachineInfoIconSize = 30 / density;
        SubmoduleIconSize = 40 / density;
        SpaceLLL = 70 / density;
        SpaceLL = 50 / density;
        SpaceL = 40 / density;
        SpaceM = 30 / density;
        SpaceS = 20 / density;
        SpaceSS = 10 / density;
        SubMachineHeight = 140 / density;
        SubMachineWidth = 140 / density;
        SubMachineName = 100 / density;
        // Built from the spacing values just recomputed, so these lines must stay after them.
        Margin1 = new Thickness(0, 0, SpaceSS, 0);
        Margin2 = new Thickness(0, 0, 0, SpaceSS);
        Margin3 = new Thickness(SpaceS, 0, 0, 0);
        Margin4 = new Thickness(SpaceM, 5 / density, 0, 0);
        Margin5 = new Thickness(0, 3 / density, 3 / density, 0);
        SearchFormWidth = 600 / density;
        SearchFormFontSize = 20 / density;
        MachineListItemSize = 245 / density;
        NotifyBadgeSize = 8 / density;
        ConnectionIconSize = 25 / density;
        FontSize = 16 / density;
        AccountViewHeight = 150 / density;
        AccountViewWidth = 350 / density;
        AccountIconCornerRadius = 25 / density;
        ButtonHeight = 30 / density;
        ButtonWidth = 100 / density;
        Margin6 = new Thickness(20 / density, 30 / density);
        Margin7 = new Thickness(100 / density, 30 / density, 20 / density, 0);
        Margin8 = new Thickness(100 / density, 55 / density, 20 / density, 0);
        Margin9 = new Thickness(10 / density, 20 / density);
        DefaultAppViewHeight = 180 / density;
        DefaultAppViewWidth = 250 / density;
        DefaultAppMargin = new(10 / density, 10 / density);

        // Name width grows with the name's length: under 6 characters it is 140, from 6 to 19 it
        // is 5×length+120 (length 10 gives 170), and otherwise 220. Each value is divided by the
        // density and truncated to an int.
        foreach (PrinterListItem printerItem in PrinterListForShowing)
        {
            printerItem.ListItemHeight = 150 / density;
            if (printerItem.DisplayNameLength < 6)
            {
                printerItem.DisplayNickNameSize = (int)(140 / density);
            }
            else if (printerItem.DisplayNameLength < 20)
            {
                printerItem.DisplayNickNameSize = (int)((printerItem.DisplayNameLength * 5 + 120) / density);
            }
            else
            {
                printerItem.DisplayNickNameSize = (int)(220 / density);
            }
        }
        // Pinned items get the same row height and name width rules as the unpinned ones.
        foreach (PrinterListItem printerItem in PrinterListForShowingPinned)
        {
            printerItem.ListItemHeight = 150 / density;
            if (printerItem.DisplayNameLength < 6)
            {
                printerItem.DisplayNickNameSize = (int)(140 / density);
            }
            else if (printerItem.DisplayNameLength < 20)
            {
                printerItem.DisplayNickNameSize = (int)((printerItem.DisplayNameLength * 5 + 120) / density);
            }
            else
            {
                printerItem.DisplayNickNameSize = (int)(220 / density);
            }
        }

        // Default-app icons scale with the same density.
        foreach (PrinterListItem.ModuleListItem moduleItem in DefaultAppList)
        {
            moduleItem.UpdateContentsSize(density);
        }
        _density = density;
    }

    /// <summary>
    /// Reads the display density into _density without rescaling anything.
    /// </summary>
    private void GetDisplayDensity()
    {
        DisplayInfo displayInfo = DeviceDisplay.MainDisplayInfo;
        _density = displayInfo.Density;
    }

    /// <summary>
    /// True when any listed printer's model has a submodule whose name contains "Utility.dll".
    /// Initialize then keeps the window visible.
    /// </summary>
    private bool HasMachineNeededUtility()
    {
        if (PrinterListItemList.Count == 0)
        {
            return false;
        }
        if (PrinterListItemList.Where(printerItem => printerItem.GetPrinterModel().SubmoduleList.Any(submodule => submodule.Contains("Utility.dll"))).Count() > 0)
        {
            return true;
        }
        return false;
    }
}
