/*
 * Code-behind for the print-software settings dialog: it creates a VmVersaworksSettingWindow as
 * its data context and closes the window when the view model raises CloseWindow.
 */
using BrivaVo.ConnectHub.WPF.ViewModels;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// VersaworksSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class VersaworksSettingWindow : System.Windows.Window
    {
        private readonly VmVersaworksSettingWindow ViewModel;

        /// <summary>
        /// 初期化処理を行います。
        /// </summary>
        public VersaworksSettingWindow()
        {
            InitializeComponent();
            ViewModel = new VmVersaworksSettingWindow();
            DataContext = ViewModel;

            ViewModel.CloseWindow += () =>
            {
                Close();
            };
        }
    }
}
