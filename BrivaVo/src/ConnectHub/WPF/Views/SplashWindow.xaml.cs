/*
 * Code-behind for the startup window. It reacts to events from a view model that drives the
 * startup sequence. Each handler runs on the UI thread through Dispatcher.Invoke. Before showing a
 * welcome, update or network-check window, it sets CanProceedSplashProcess to false and sets it
 * back to true when the user chooses to continue. A request to quit sets FinishApplication, which
 * the CloseWindow handler reads to decide between shutting down the whole application and closing
 * only this window. The view model is disposed when the window closes.
 */
using BrivaVo.ConnectHub.WPF.Properties;
using BrivaVo.ConnectHub.WPF.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BrivaVo.ConnectHub.WPF.Views
{
    public partial class SplashWindow : Window
    {
        private readonly VmSplashWindow ViewModel;

        public SplashWindow()
        {
            InitializeComponent();

            this.ViewModel = new VmSplashWindow();
            this.DataContext = this.ViewModel;

            // Pausing the sequence before hiding the splash lets the welcome window run on its
            // own. WelcomeWindowClosed later resumes the sequence or ends the application.
            this.ViewModel.ShowWelcomeWindow += () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.ViewModel.CanProceedSplashProcess = false;
                    var welcomeWindow = new WelcomeWindow(this.WelcomeWindowClosed);
                    welcomeWindow.Show();

                    this.Hide();
                });
            };

            this.ViewModel.ShowUpdateWindow += () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.ViewModel.CanProceedSplashProcess = false;
                    var updateWindow = new UpdateWindow(this.UpdateWindowClosed);
                    updateWindow.Show();

                    this.Hide();
                });
            };

            this.ViewModel.ShowCertificateWarnigWindow += () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // No pause flag is set here. After the dialog closes, FinishApplication is
                    // always set, because the dialog offers only a button to quit.
                    this.Hide();
                    var msgBox = new MessageBoxWindow();
                    msgBox.Image = MessageBoxImage.Error;
                    msgBox.Button = MessageBoxButton.OK;
                    msgBox.ButtonText = new[] { Properties.Resources.FinishApplication };

                    var paragraph = new Paragraph();
                    (paragraph.Inlines).Add(new Run { Text = Properties.Resources.WarningCertificateMessage + "\n", FontSize = 15});
                    (paragraph.Inlines).Add(new Run { Text = Properties.Resources.RequestLinkMessage + "\n\n", FontSize = 15 });
                    var downloadLink = new Hyperlink { NavigateUri = new Uri(Properties.Resources.DownloadCertificateLinkURL) };
                    (downloadLink.Inlines).Add(new Run { Text = Properties.Resources.Download, FontWeight = FontWeights.Bold, FontSize = 18 });
                    // Hyperlinks inside a RichTextBox raise RequestNavigate only when
                    // IsDocumentEnabled is true. They do not navigate by themselves, so
                    // LinkClickEvent opens them.
                    downloadLink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(LinkClickEvent);
                    (paragraph.Inlines).Add(downloadLink);
                    (paragraph.Inlines).Add(new Run { Text = "\n" });
                    var help = new Hyperlink { NavigateUri = new Uri(Properties.Resources.HelpCertificateLinkURL) };
                    (help.Inlines).Add(new Run { Text = Properties.Resources.Help, FontWeight = FontWeights.Bold, FontSize = 18 });
                    help.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(LinkClickEvent);
                    (paragraph.Inlines).Add(help);

                    var flowDocument = new FlowDocument();
                    (flowDocument.Blocks).Add(paragraph);

                    msgBox.RichTextBox = new RichTextBox
                    {
                        Name = "linkrtb",
                        Document = flowDocument,
                        IsDocumentEnabled = true,
                        IsReadOnly = true,
                        BorderThickness = new System.Windows.Thickness(0, 0, 0, 0),
                        Width = 400,
                    };

                    // ShowDialog blocks until the dialog closes. Because it runs inside
                    // Dispatcher.Invoke, the thread that raised the event also waits until then.
                    msgBox.ShowDialog();

                    this.ViewModel.FinishApplication = true;
                    return;
                });
            };

            this.ViewModel.ShowCheckNetworkWindow += () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.ViewModel.CanProceedSplashProcess = false;
                    var checkNetworkWindow = new MessageBoxWindow();
                    checkNetworkWindow.Message = Properties.Resources.CheckNetworkMsg;
                    checkNetworkWindow.Button = System.Windows.MessageBoxButton.OKCancel;
                    // The two texts label the OKCancel buttons in order. Any result other than OK,
                    // including closing the dialog, sets FinishApplication.
                    checkNetworkWindow.ButtonText = new[] { "OK", Properties.Resources.FinishApplication };
                    checkNetworkWindow.ShowDialog();

                    if (System.Windows.MessageBoxResult.OK == checkNetworkWindow.Result)
                    {
                        this.ViewModel.CanProceedSplashProcess = true;
                        return;
                    }

                    this.ViewModel.FinishApplication = true;
                });
            };

            this.ViewModel.ShowMainWindow += () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Only the main window is opened here. The splash stays open until the view
                    // model raises CloseWindow.
                    var mainWindow = new MainWindow();
                    mainWindow.Show();
                });
            };

            this.ViewModel.CloseWindow += () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    // A set FinishApplication turns the close request into a shutdown of the whole
                    // application instead of closing just the splash.
                    if (this.ViewModel.FinishApplication)
                    {
                        Application.Current.Shutdown();
                        return;
                    }

                    this.Close();
                });
            };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Initialize();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            this.ViewModel.Dispose();
        }

        /// <summary>
        /// True only sets FinishApplication and leaves the splash hidden. False resumes the
        /// sequence and shows the splash again through the dispatcher, so the callback can be made
        /// from any thread.
        /// </summary>
        private void WelcomeWindowClosed(bool needFinishApplication)
        {
            if (needFinishApplication)
            {
                this.ViewModel.FinishApplication = true;
                return;
            }

            this.ViewModel.CanProceedSplashProcess = true;
            this.Dispatcher.Invoke(() =>
            {
                this.Show();
            });
        }

        private void UpdateWindowClosed(bool needFinishApplication)
        {
            if (needFinishApplication)
            {
                this.ViewModel.FinishApplication = true;
                return;
            }

            this.ViewModel.CanProceedSplashProcess = true;
            this.Dispatcher.Invoke(() =>
            {
                this.Show();
            });
        }

        /// <summary>
        /// UseShellExecute passes the URI to the operating system shell, which opens it in the
        /// default handler, normally the browser.
        /// </summary>
        private void LinkClickEvent(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            var psi = new ProcessStartInfo
            {
                FileName = e.Uri.ToString(),
                UseShellExecute = true
            };
            Process.Start(psi);
        }
    }
}
