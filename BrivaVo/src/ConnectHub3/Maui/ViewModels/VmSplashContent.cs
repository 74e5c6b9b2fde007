/*
 * Runs the splash screen. It reads the app version, starts the IoT hub devices, then loops over
 * the scheduler's splash step until SplashProcess returns true, and at that point opens the main
 * window. Each pass of the loop invokes the window callback that matches the scheduler's current
 * SplashStage, and it waits in 100 ms steps while CanProceedSplashProcess is false. A
 * PropertyChanged subscription on the scheduler turns each stage into a localized progress
 * message, and Dispose removes that subscription. Text sizes and the right margin are base pixel
 * values divided by the display density.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using System.Globalization;
using System.Reflection;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    public partial class VmSplashContent : ViewModel
    {
        #region Member variable

        /// <summary>
        /// Window callbacks are assigned from outside; each is invoked with ?. so an unassigned one
        /// is simply skipped.
        /// </summary>
        public Action? ShowWelcomeWindow { get; set; }
        public Action? ShowMainWindow { get; set; }
        public Action? ShowCheckNetworkWindow { get; set; }
        public Action? ShowCheckNetworkSlowWarnigWindow { get; set; }
        public Action? ShowCertificateWarnigWindow { get; set; }
        public Action? CloseWindow { get; set; }

        /// <summary>
        /// While this is false, ExecuteSplashProcess waits 100 ms per pass and does not call
        /// SplashProcess.
        /// </summary>
        public bool CanProceedSplashProcess { get; set; } = true;

        [ObservableProperty]
        private string _message = string.Empty;

        [ObservableProperty]
        private string _version = string.Empty;

        /// <summary>
        /// These are the base sizes before density scaling; UpdateContentsSize overwrites them, so
        /// a density of 2 gives Size3L 20.
        /// </summary>
        [ObservableProperty]
        private double _size3L = 40;
        [ObservableProperty]
        private double _sizeLL = 30;
        [ObservableProperty]
        private double _sizeL = 25;
        [ObservableProperty]
        private double _sizeM = 20;
        [ObservableProperty]
        private double _sizeS = 15;
        [ObservableProperty]
        private double _sizeSS = 10;
        [ObservableProperty]
        private double _sizeSSS = 5;
        [ObservableProperty]
        private double _rDGCLogoHeight = 110;
        [ObservableProperty]
        private double _eVLEBEXLogoHeight = 25;
        [ObservableProperty]
        private Thickness _margin = new(0, 0, 10, 0);

        private readonly System.Resources.ResourceManager _resourceManager;

        #endregion

        #region Constractor

        public VmSplashContent() : base()
        {
            // GetLocalizedString reads every progress message through this manager.
            _resourceManager = new System.Resources.ResourceManager(typeof(Resources));

            // Density does not become the value of the main monitor at the time of starting the application depending on the OS.
            //   Windows……0 is only returned
            //   Mac……Can be acquired
            UpdateContentsSize(Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo.Density);
        }

        #endregion

        #region Public method

        public void Initialize()
        {
            
            this.Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "3.0.0";

            DIContainer.IoTHubDevicesInstance().InitializeIoTHub();

            // This is not awaited, so Initialize returns at the first await inside the loop while
            // the splash process keeps running.
            this.ExecuteSplashProcess();
        }


        public void Dispose()
        {
            // A new delegate for the same instance and method compares equal to the one added in
            // ExecuteSplashProcess, so this removes that subscription.
            DIContainer.EventSchedulerInstance().PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(_scheduler_PropertyChanged);
        }

        private void _scheduler_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.UpdateSplashMessage();
        }

        public void UpdateSplashMessage()
        {
            // Stages without a case leave the current message unchanged.
            switch (DIContainer.EventSchedulerInstance().SplashStage)
            {
                case EventScheduler.SplashProcessStage.INIT_PRINTER_COMMANDER:
                    this.Message = this.GetLocalizedString("Splash_StartingHub");
                    break;
                case EventScheduler.SplashProcessStage.LOAD_HUB_SETTINGS:
                    this.Message = this.GetLocalizedString("Splash_StartingHub");
                    break;
                case EventScheduler.SplashProcessStage.PRINTER_SEARCH:
                    this.Message = this.GetLocalizedString("Splash_SearchingPrinter");
                    break;
                case EventScheduler.SplashProcessStage.FAILED_SYNC_DEFAULT_DLL:
                case EventScheduler.SplashProcessStage.FAILED_INIT_PRINTER_COMMANDER:
                    this.Message = this.GetLocalizedString("Splash_CheckConnection");
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// The loop checks this first on every pass, so setting it ends the loop and closes the
        /// window without showing the main window.
        /// </summary>
        public bool FinishApplication { get; set; } = false;

        public async Task ExecuteSplashProcess()
        {
            // Removing before adding keeps a single subscription even if ExecuteSplashProcess runs
            // more than once.
            DIContainer.EventSchedulerInstance().PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(_scheduler_PropertyChanged);
            DIContainer.EventSchedulerInstance().PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(_scheduler_PropertyChanged);

            while (true)
            {
                if (this.FinishApplication)
                {
                    break;
                }
                else if (!this.CanProceedSplashProcess)
                {
                    await Task.Delay(100);
                }
                else if (await DIContainer.EventSchedulerInstance().SplashProcess(true))
                {
                    // The main window opens only when SplashProcess(true) returns true. Otherwise
                    // the current SplashStage picks the window to show, and a stage that matches
                    // no branch just starts another pass.
                    this.ShowMainWindow?.Invoke();
                    break;
                }
                else if (DIContainer.EventSchedulerInstance().SplashStage == EventScheduler.SplashProcessStage.NO_SIGNIN)
                {
                    this.ShowWelcomeWindow?.Invoke();
                }
                else if (DIContainer.EventSchedulerInstance().SplashStage == EventScheduler.SplashProcessStage.NO_CERTIFICATE)
                {
                    this.ShowCertificateWarnigWindow?.Invoke();
                }
                else if (DIContainer.EventSchedulerInstance().SplashStage == EventScheduler.SplashProcessStage.FAILED_SYNC_DEFAULT_DLL ||
                         DIContainer.EventSchedulerInstance().SplashStage == EventScheduler.SplashProcessStage.FAILED_INIT_PRINTER_COMMANDER)
                {
                    this.ShowCheckNetworkWindow?.Invoke();
                }
            }

            // This is reached only after the main window has been shown or after FinishApplication
            // has been set.
            this.CloseWindow?.Invoke();
        }

        /// <summary>
        /// When DefaultThreadCurrentUICulture is null, ResourceManager uses the current UI culture;
        /// a missing key yields an empty string.
        /// </summary>
        private string GetLocalizedString(string key) =>
            _resourceManager.GetString(key, CultureInfo.DefaultThreadCurrentUICulture) ?? string.Empty;

        public void UpdateContentsSize(double density)
        {
            this.Size3L = 40 / density;
            this.SizeLL = 30 / density;
            this.SizeL = 25 / density;
            this.SizeM = 20 / density;
            this.SizeS = 15 / density;
            this.SizeSS = 10 / density;
            this.SizeSSS = 5 / density;

            // The logo heights are reset to fixed values and are not divided by density.
            this.RDGCLogoHeight = 110;
            this.EVLEBEXLogoHeight = 25;

            // Only the right margin scales, so a density of 1.25 gives a right margin of 8.
            this.Margin = new Microsoft.Maui.Thickness(0, 0, 10 / density, 0);
        }

        #endregion
    }
}
