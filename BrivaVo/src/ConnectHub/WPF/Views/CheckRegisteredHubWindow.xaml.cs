/*
 * Binds a new VmCheckRegisteredHubWindow as the data context and closes the window whenever the
 * view model raises CloseWindow.
 */
using BrivaVo.ConnectHub.WPF.ViewModels;
using System.Windows;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// Interaction logic for CheckRegisteredHubWindow.xaml
    /// </summary>
    public partial class CheckRegisteredHubWindow : Window
    {
        private readonly VmCheckRegisteredHubWindow ViewModel;

        public CheckRegisteredHubWindow()
        {
            InitializeComponent();
            ViewModel = new VmCheckRegisteredHubWindow();
            DataContext = ViewModel;
            ViewModel.CloseWindow += () =>
            {
                Close();
            };
        }
    }
}
