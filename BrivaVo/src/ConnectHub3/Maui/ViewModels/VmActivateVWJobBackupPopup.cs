/*
 * Backs a consent pop-up for automatic backup. Allow and NotAllow both clear the shared shown flag
 * and write the same boolean to three named rows of a Name/Value settings table through the
 * resource accessor. They then re-initialize the loaded utility modules and close the pop-up. The
 * constructor scales every layout size by the main display density once. Initialize must be called
 * afterwards to set the button colours and remove the details underline.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.CommonUtility;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

using static BrivaVo.ConnectHub3.Maui.ViewModels.ViewModel;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    // The component for ActivateVWJobBackupPopup.xaml.

    public partial class VmActivateVWJobBackupPopup : ViewModel
    {
        #region ResourceAccessor

        /// <summary>
        /// Object to access local resources.
        /// </summary>
        private readonly ILocalResourceAccessor _accessor = null!;

        #endregion
        /// <summary>
        /// The popup that contains this page.
        /// </summary>
        private readonly Popup _popup = null!;

        /// <summary>
        /// Flag indicating if the popup is shown.
        /// </summary>
        private BoolWrapper _isShown;

        /// <summary>
        /// VW Save Backup Table Name for SQLite DB
        /// </summary>
        private const string BACKUP_TABLE_NAME = "VWBackupSettingTable";
        /// <summary>
        /// Each of these three names becomes the Name key of one row in the settings table, and all
        /// three rows always receive the same value.
        /// </summary>
        private const string COLUMN_ENABLEAUTOBACKUP = "VW7EnableAutoBackup";
        private const string COLUMN_ENABLEAUTOJOBBACKUP = "VW7EnableAutoJobBackup";
        private const string COLUMN_ENABLEAUTOJOBBACKUP_IMAGE = "VW7EnableAutoJobImageBackup";

        public Task DownloadTask = null!;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="popup">The popup that contains this page object.</param>
        public VmActivateVWJobBackupPopup(Popup popup, ILocalResourceAccessor accessor, BoolWrapper isShown)
        {
            // The same popup is closed by both commands, only after the setting rows have been
            // written.
            _popup = popup;
            _accessor = accessor;
            // The wrapper is shared with whoever created the pop-up, so clearing its Value in the
            // commands is visible to that owner.
            _isShown = isShown;

            // Update the initial data.
            UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        }

        #region Methods

        /// <summary>
        /// Initialize the page object (should be done after it's created).
        /// </summary>
        public void Initialize()
        {
            // The property is typed object, so a hex string can be assigned here while the field
            // default and NotAllowButtonColor use Color values.
            AllowButtonColor = "#4472C4";
            NotAllowButtonColor = Colors.Gray;
            // This replaces the Underline default of the field, so the details text is underlined
            // only until Initialize runs.
            DetailsTextDecorations = TextDecorations.None;
        }

        /// <summary>
        /// Upserts three rows keyed by name, then re-initializes modules. Every exception is
        /// swallowed by the empty catch, so the calling command still closes the pop-up when
        /// storing fails.
        /// </summary>
        private async Task UpdateVWJobBackupSQLite(bool isAllow)
        {
            // With no accessor, nothing is stored and no module is re-initialized.
            if (_accessor == null)
            {
                return;
            }

            try
            {
                // The declaration lists the TEXT Name column and the contents list the BOOLEAN
                // Value column, and both are passed to the accessor's Initialize for the table.
                ResourceList table_declare = new ResourceList();
                table_declare.Data.Add(new ResourceList.Resource { Title = "Name", DataType = "TEXT", Data = "" });

                ResourceList table_contents = new ResourceList();
                table_contents.Data.Add(new ResourceList.Resource { Title = "Value", DataType = "BOOLEAN", Data = false });
                if(await _accessor.Initialize(BACKUP_TABLE_NAME, table_declare, table_contents) == false)
                {
                    // The throw only reaches the catch below, so a failed table setup skips all
                    // three writes and the module re-initialization.
                    throw new Exception("Failed to initialize VWBackupSettingTable.");
                }

                // The name resource serves as the filter for reading and updating, and as the
                // first field when a new row is created.
                ResourceList.Resource resSettingBackupName = new ResourceList.Resource { Title = "Name", DataType = "TEXT", Data = COLUMN_ENABLEAUTOBACKUP };
                ResourceList.Resource resSettingBackupValue = new ResourceList.Resource { Title = "Value", DataType = "BOOLEAN", Data = isAllow };

                ResourceList setting_particular = new ResourceList();
                setting_particular.Data.Add(resSettingBackupName);

                List<ResourceList> resListSettingBackup = await _accessor.ReadData(BACKUP_TABLE_NAME, setting_particular);
                // A non-empty read means the row already exists, so only its Value is updated
                // under the same name filter. Otherwise a row holding both name and value is
                // created. For example, the first Allow creates a row with Value true, and a later
                // NotAllow finds that row and updates it to false.
                if (resListSettingBackup.Count > 0)
                {
                    ResourceList resListSettingUpdate = new ResourceList();
                    resListSettingUpdate.Data.Add(resSettingBackupValue);
                    await _accessor.UpdateData(BACKUP_TABLE_NAME, setting_particular, resListSettingUpdate);
                }
                else
                {
                    ResourceList resListSettingCreate = new ResourceList();
                    resListSettingCreate.Data.Add(resSettingBackupName);
                    resListSettingCreate.Data.Add(resSettingBackupValue);
                    await _accessor.CreateData(BACKUP_TABLE_NAME, resListSettingCreate);
                }

                // This repeats the same read-then-update-or-create step for the job backup row. If
                // the previous row's write threw, this row and the ones after it are not written.
                ResourceList.Resource resJobBackupName = new ResourceList.Resource { Title = "Name", DataType = "TEXT", Data = COLUMN_ENABLEAUTOJOBBACKUP };
                ResourceList.Resource resJobBackupValue = new ResourceList.Resource { Title = "Value", DataType = "BOOLEAN", Data = isAllow };

                ResourceList job_particular = new ResourceList();
                job_particular.Data.Add(resJobBackupName);

                List<ResourceList> resListJobBackup = await _accessor.ReadData(BACKUP_TABLE_NAME, job_particular);
                if (resListJobBackup.Count > 0)
                {
                    ResourceList resListJobUpdate = new ResourceList();
                    resListJobUpdate.Data.Add(resJobBackupValue);
                    await _accessor.UpdateData(BACKUP_TABLE_NAME, job_particular, resListJobUpdate);
                }
                else
                {
                    ResourceList resListJobCreate = new ResourceList();
                    resListJobCreate.Data.Add(resJobBackupName);
                    resListJobCreate.Data.Add(resJobBackupValue);
                    await _accessor.CreateData(BACKUP_TABLE_NAME, resListJobCreate);
                }

                // This is the same step for the job image backup row, which is the last row
                // written before the modules are touched.
                ResourceList.Resource resJobBackupImageName = new ResourceList.Resource { Title = "Name", DataType = "TEXT", Data = COLUMN_ENABLEAUTOJOBBACKUP_IMAGE };
                ResourceList.Resource resJobBackupImageValue = new ResourceList.Resource { Title = "Value", DataType = "BOOLEAN", Data = isAllow };

                ResourceList job_image_particular = new ResourceList();
                job_image_particular.Data.Add(resJobBackupImageName);

                List<ResourceList> resListJobImageBackup = await _accessor.ReadData(BACKUP_TABLE_NAME, job_image_particular);
                if (resListJobImageBackup.Count > 0)
                {
                    ResourceList resListJobImageUpdate = new ResourceList();
                    resListJobImageUpdate.Data.Add(resJobBackupImageValue);
                    await _accessor.UpdateData(BACKUP_TABLE_NAME, job_image_particular, resListJobImageUpdate);
                }
                else
                {
                    ResourceList resListJobImageCreate = new ResourceList();
                    resListJobImageCreate.Data.Add(resJobBackupImageName);
                    resListJobImageCreate.Data.Add(resJobBackupImageValue);
                    await _accessor.CreateData(BACKUP_TABLE_NAME, resListJobImageCreate);
                }

                // Modules are re-initialized one at a time and only after all three rows are
                // stored. List entries that are not CommonUtilityControl are skipped.
                foreach (var item in DIContainer.DLLManagerInstance().moduleList)
                {
                    var control = item as CommonUtilityControl;
                    if (control != null) await control.Initialize();
                }
            }
            catch { }
        }

        /// <summary>
        /// Update contents size according to the given font density.
        /// </summary>
        /// <param name="density">Font density.</param>
        public void UpdateContentsSize(double density)
        {
            // Every size is its base value divided by the density. For example, a density of 2
            // gives Size3L 25, ButtonHeight 17.5 and FontSizeM 8. The field defaults below equal
            // the result for a density of 1.
            Size3L = 50 / density;
            SizeLL = 40 / density;
            SizeL = 30 / density;
            SizeM = 20 / density;
            SizeS = 10 / density;
            ButtonHeight = 35 / density;
            FontSizeS = 14 / density;
            FontSizeM = 16 / density;
            // With a density of 2 this margin becomes 20, 10, 20, 10.
            Margin1 = new Thickness(40 / density, 20 / density, 40 / density, 20 / density);
            // Only the left side of this padding is scaled, and the other three sides stay at
            // zero.
            Padding1 = new Thickness(60 / density, 0, 0, 0);
            Padding2 = new Thickness(20 / density, 10 / density, 20 / density, 10 / density);
        }

        /// <summary>
        /// Close the pop-up with canceled.
        /// </summary>
        /// <returns>Task.</returns>
        [RelayCommand]
        public async Task NotAllow()
        {
            // The flag is cleared before the table write, so it is already false even if storing
            // fails silently.
            _isShown.Value = false;
            // The value false is stored for all three rows, and the pop-up closes only after the
            // store and module re-initialization have finished.
            await UpdateVWJobBackupSQLite(false);
            await _popup.CloseAsync();
        }

        /// <summary>
        /// Close the pop-up with allowed.
        /// </summary>
        /// <returns>Task.</returns>
        [RelayCommand]
        public async Task Allow()
        {
            // This mirrors NotAllow, clearing the shared flag first.
            _isShown.Value = false;
            // The value true is written to all three backup rows before the pop-up closes.
            await UpdateVWJobBackupSQLite(true);
            await _popup.CloseAsync();
        }

        /// <summary>
        /// The getter builds a new Command on every read. The string command parameter from the
        /// view is passed directly to Launcher.OpenAsync as the link to open.
        /// </summary>
        public ICommand TapCommand => new Command<string>(async (url) => await Launcher.OpenAsync(url));

        #region Properties

        /// <summary>
        /// Color of Allow Button
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private object _allowButtonColor = Colors.Transparent;

        /// <summary>
        /// Color of Cancel Button
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private object _notAllowButtonColor = Colors.Transparent;

        /// <summary>
        /// Details description.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private string _description = string.Empty;

        /// <summary>
        /// Flag indicating if the pop-up can be dismissed the operation by user.
        /// </summary>
        [ObservableProperty]
        private bool _canBeDismissedPopup = true;

        /// <summary>
        /// This stays Underline until Initialize sets it to None.
        /// </summary>
        [ObservableProperty]
        private TextDecorations _detailsTextDecorations = TextDecorations.Underline;

        /// <summary>
        /// These size defaults are overwritten in the constructor by UpdateContentsSize, so they
        /// only show unscaled values.
        /// </summary>
        [ObservableProperty]
        private double _size3L = 50;

        [ObservableProperty]
        private double _sizeLL = 40;

        [ObservableProperty]
        private double _sizeL = 30;

        [ObservableProperty]
        private double _sizeM = 20;

        [ObservableProperty]
        private double _sizeS = 10;

        [ObservableProperty]
        private double _buttonHeight = 35;

        [ObservableProperty]
        private double _fontSizeS = 14;

        [ObservableProperty]
        private double _fontSizeM = 16;

        /// <summary>
        /// This is the unscaled margin, which the constructor replaces with each side divided by
        /// the density.
        /// </summary>
        [ObservableProperty]
        private Thickness _margin1 = new Thickness(40, 20, 40, 20);

        [ObservableProperty]
        private Thickness _padding1 = new Thickness(60, 0, 0, 0);

        /// <summary>
        /// This is the unscaled padding. UpdateContentsSize replaces it, for example with 10, 5,
        /// 10, 5 at a density of 2.
        /// </summary>
        [ObservableProperty]
        private Thickness _padding2 = new Thickness(20, 10, 20, 10);
        #endregion

        #endregion
    }
}
