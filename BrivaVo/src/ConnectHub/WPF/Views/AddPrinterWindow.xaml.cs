/*
 * Binds the add-printer window to its view model, runs the view model's collection changes on the
 * UI thread, and opens the driver download dialog on request. It also turns four text boxes into
 * one IPv4-style address entry. The boxes accept only typed digits, block paste, and advance focus
 * when a segment holds three characters. Arrow, Backspace and Delete keys move focus between
 * segments. All four boxes share the same handlers and tell themselves apart by control name, so
 * renaming one in the XAML drops it from the switch statements.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivaVo.ConnectHub.WPF.ViewModels;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// Interaction logic for AddPrinterWindow.xaml
    /// </summary>
    public partial class AddPrinterWindow : Window
    {
        private readonly VmAddPrinterWindow ViewModel;
        private string _previousValue = string.Empty;

        public AddPrinterWindow()
        {
            InitializeComponent();
            ViewModel = new VmAddPrinterWindow();
            DataContext = ViewModel;
            ViewModel.CloseWindow += () =>
            {
                Close();
            };
            ViewModel.ShowMessageBox += (string msg, string title, MessageBoxButton button, MessageBoxImage image) =>
            {
                return MessageBox.Show(msg, title, button, image);
            };
            // The add, remove and clear handlers wrap each list change in Dispatcher.Invoke, so
            // the view model may raise them from a background thread while bound collections still
            // change on the UI thread that owns them.
            ViewModel.AddAction += (printerList, printerItem) => 
            { 
                Dispatcher.Invoke(() =>
                {
                    printerList.Add(printerItem);
                });
            };
            ViewModel.RemoveAction += (printerList, printerItem) => 
            { 
                Dispatcher.Invoke(() =>
                {
                    printerList.Remove(printerItem);
                });
            };
            ViewModel.ClearAction += (printerList) => 
            { 
                Dispatcher.Invoke(() =>
                {
                    printerList.Clear();
                });
            };
            ViewModel.AddSettingAction += (settingList, settingItem) => 
            { 
                Dispatcher.Invoke(() =>
                {
                    settingList.Add(settingItem);
                });
            };
            ViewModel.ClearSettingAction += (settingList) => 
            { 
                Dispatcher.Invoke(() =>
                {
                    settingList.Clear();
                });
            };
            // Puts the caret back in the first segment with its text selected, so typing replaces
            // the old value.
            ViewModel.AddPrinterAction += () => 
            { 
                FirstSegment.Focus();
                FirstSegment.SelectAll();
            };
            // Holds the dialog only while it is open; ShowDialog blocks until the user closes it,
            // after which the reference is dropped.
            DriverDownloadWindow driverDownloadWindow = null;
            ViewModel.ShowDriverDownload += () => 
            {
                driverDownloadWindow = new DriverDownloadWindow
                {
                };
                driverDownloadWindow.ShowDialog();
                driverDownloadWindow = null;
            };

            FirstSegment.Focus();
        }

        /// <summary>
        /// Once a segment holds exactly three characters, focus jumps to the next segment, which is
        /// cleared first. For example, typing 1, 9, 2 in FirstSegment moves to an emptied
        /// SecondSegment on the third digit. Shorter values such as 10 never advance, so the user
        /// moves on with the Right key.
        /// </summary>
        private void TextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is TextBox textBoxInput))
                return;

            var text = textBoxInput.Text;
            if (text == default)
                return;

            var name = textBoxInput.Name;
            if (!string.IsNullOrEmpty(text) && text.Length == 3)
                switch (name)
                {
                    case "FirstSegment":
                        _previousValue = string.Empty;
                        SecondSegment.Focus();
                        SecondSegment.Clear();
                        break;
                    case "SecondSegment":
                        _previousValue = string.Empty;
                        ThirdSegment.Focus();
                        ThirdSegment.Clear();
                        _previousValue = string.Empty;
                        break;
                    case "ThirdSegment":
                        _previousValue = string.Empty;
                        LastSegment.Focus();
                        LastSegment.Clear();
                        break;
                    case "LastSegment":
                        // The last segment has no successor, so only the caret is placed after its
                        // third character.
                        LastSegment.Select(text.Length, 0);
                        break;
                }
            _previousValue = text;
        }

        /// <summary>
        /// Right at the end of a box goes to the next box at index 0. Left at index 0 goes to the
        /// previous box, and so do Backspace and Delete in an empty box. The first and last boxes
        /// return early at the outer edges. The key event is never marked handled here.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBoxInput))
                return;

            var caretIndex = textBoxInput.SelectionStart;
            TextBox nextTextBox = null;

            if (e.Key == Key.Right && textBoxInput.SelectionStart == textBoxInput.Text.Length)
            {
                switch (textBoxInput.Name)
                {
                    case "FirstSegment":
                        SecondSegment.Focus();
                        nextTextBox = SecondSegment;
                        caretIndex = 0;
                        break;
                    case "SecondSegment":
                        ThirdSegment.Focus();
                        nextTextBox = ThirdSegment;
                        caretIndex = 0;
                        break;
                    case "ThirdSegment":
                        LastSegment.Focus();
                        nextTextBox = LastSegment;
                        caretIndex = 0;
                        break;
                    case "LastSegment":
                        return;
                }
                nextTextBox?.Select(caretIndex, 0);
            }
            else if (e.Key == Key.Left && textBoxInput.SelectionStart == 0)
            {
                caretIndex = textBoxInput.SelectionStart;

                switch (textBoxInput.Name)
                {
                    case "LastSegment":
                        ThirdSegment.Focus();
                        nextTextBox = ThirdSegment;
                        // The caret index for the previous box is taken from its MaxLength, not
                        // from its text length.
                        caretIndex = nextTextBox.MaxLength;
                        break;
                    case "ThirdSegment":
                        SecondSegment.Focus();
                        nextTextBox = SecondSegment;
                        caretIndex = nextTextBox.MaxLength;
                        break;
                    case "SecondSegment":
                        FirstSegment.Focus();
                        nextTextBox = FirstSegment;
                        caretIndex = nextTextBox.MaxLength;
                        break;
                    case "FirstSegment":
                        return;
                }
                nextTextBox?.Select(caretIndex, 0);
            }
            else if ((e.Key == Key.Back || e.Key == Key.Delete)
                     && textBoxInput.Text.Length == 0)
            {
                caretIndex = textBoxInput.SelectionStart;

                switch (textBoxInput.Name)
                {
                    case "LastSegment":
                        ThirdSegment.Focus();
                        nextTextBox = ThirdSegment;
                        caretIndex = nextTextBox.MaxLength;
                        break;
                    case "ThirdSegment":
                        SecondSegment.Focus();
                        nextTextBox = SecondSegment;
                        caretIndex = nextTextBox.MaxLength;
                        break;
                    case "SecondSegment":
                        FirstSegment.Focus();
                        nextTextBox = FirstSegment;
                        caretIndex = nextTextBox.MaxLength;
                        break;
                    case "FirstSegment":
                        return;
                }
                nextTextBox?.Select(caretIndex, 0);
            }
        }

        /// <summary>
        /// TextBoxの入力文字をチェック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckInputedText(object sender, TextCompositionEventArgs e)
        {
            // Rejects any composition that contains anything other than digits, so "a" and "5a"
            // are blocked and "5" passes.
            e.Handled = !new Regex("^[0-9]+$").IsMatch(e.Text);
        }

        /// <summary>
        /// TextBoxからの貼り付け抑止
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckExecutedCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Paste does not go through PreviewTextInput, so without this check a pasted value
            // could put non-digits into a segment.
            if (e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
            }
        }
    }
}
