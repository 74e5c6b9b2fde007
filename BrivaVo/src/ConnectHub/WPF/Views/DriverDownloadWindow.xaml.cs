/*
 * Hosts the driver download list: the view model is initialized only once the window has loaded,
 * and each download link the view model raises is opened through the shell's default handler.
 */
using BrivaVo.ConnectHub.WPF.ViewModels;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// Interaction logic for DriverDownloadWindow.xaml
    /// </summary>
    public partial class DriverDownloadWindow : Window
    {
        private readonly VmDriverDownloadWindow ViewModel;

        public DriverDownloadWindow()
        {
            InitializeComponent();
            ViewModel = new VmDriverDownloadWindow();
            DataContext = ViewModel;
            ViewModel.CloseWindow += () =>
            {
                Close();
            };
            ViewModel.OpenDownloadLink += (string url) =>
            {
                OpenDownloadLink(url);
            };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.Initialize();
        }

        private static void OpenDownloadLink(string url)
        {
            // UseShellExecute must be true on .NET 6 for a URL to open in the default browser; if
            // it were false, Process.Start would treat the URL as a path to an executable.
            var psi = new ProcessStartInfo(url)
            {
                UseShellExecute = true
            };
            Process.Start(psi);
        }
    }
}
