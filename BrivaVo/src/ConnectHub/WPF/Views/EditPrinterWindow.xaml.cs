/*
 * Code-behind for a dialog that edits a printer's address in four three-digit boxes. It builds the
 * view model for the given machine id, runs the view model's list callbacks on the UI thread, and
 * moves the caret between the boxes. All four boxes share the same handlers: PreviewTextInput
 * admits only digits, paste is cancelled, and TextChanged reports each non-empty value to the view
 * model and moves focus on once a box holds three digits. PreviewKeyDown handles the arrow and
 * delete moves between boxes, so the four boxes behave like one address field.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivaVo.ConnectHub.WPF.ViewModels;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// EditPrinterWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class EditPrinterWindow : Window
    {
        private readonly VmEditPrinterWindow ViewModel;

        private string _previousValue = string.Empty;

        public EditPrinterWindow(string machineid)
        {
            InitializeComponent();
            ViewModel = new VmEditPrinterWindow(machineid);
            DataContext = ViewModel;

            // CloseWindow and ShowMessageBox act directly, so the view model must raise them on
            // the UI thread. The collection callbacks below are wrapped in Dispatcher.Invoke, so
            // they may be raised from any thread.
            ViewModel.CloseWindow += () => Close();

            ViewModel.ShowMessageBox += (msg, title, button, image) => MessageBox.Show(msg, title, button, image);
            ViewModel.AddAction += (printerList, printerItem) => Dispatcher.Invoke(() => printerList.Add(printerItem));
            ViewModel.RemoveAction += (printerList, printerItem) => Dispatcher.Invoke(() => printerList.Remove(printerItem));
            ViewModel.ClearAction += (printerList) => Dispatcher.Invoke(() => printerList.Clear());
            ViewModel.AddSettingAction += (settingList, settingItem) => Dispatcher.Invoke(() => settingList.Add(settingItem));
            ViewModel.ClearSettingAction += (settingList) => Dispatcher.Invoke(() => settingList.Clear());

            // The caret starts in the fourth box, not the first.
            LastSegment.Focus();
        }

        /// <summary>
        /// Runs after every text change in any of the four boxes, including the Clear calls this
        /// method makes on the next box.
        /// </summary>
        private void TextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;
            
            string currentText = textBox.Text;
            if (currentText == null)
                return;

            string currentSegment = textBox.Name;
            
            if (!string.IsNullOrEmpty(currentText))
            {
                // Only non-empty text reaches the view model, tagged with the box's name so it
                // knows which part changed.
                ViewModel.UpdateOKButtonEnable(currentSegment, currentText);

                // A full box (MaxLength is 3) hands the caret on. Typing 1, 9, 2 into FirstSegment
                // moves focus to SecondSegment and empties it, so its old value is replaced by the
                // next digits typed. That Clear re-enters this method with empty text, which skips
                // the view model call.
                if (currentText.Length == 3)
                {
                    switch (currentSegment)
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
                            break;
                        case "ThirdSegment":
                            _previousValue = string.Empty;
                            LastSegment.Focus();
                            LastSegment.Clear();
                            break;
                        case "LastSegment":
                            // The last box has no successor, so the caret is parked after its
                            // third digit.
                            LastSegment.Select(currentText.Length, 0);
                            break;
                    }                    
                }
            }
            _previousValue = currentText;            
        }

        /// <summary>
        /// Runs before the key edits the text, so it sees each box as it was before the keystroke.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            int selectionStart = textBox.SelectionStart;
            TextBox moveFocusAndSelectText = null;

            // Right arrow at the end of a box jumps to the start of the next box. In LastSegment
            // no case matches and the key acts normally.
            if (e.Key == Key.Right && textBox.SelectionStart == textBox.Text.Length)
            {
                switch (textBox.Name)
                {
                    case "FirstSegment":
                        SecondSegment.Focus();
                        moveFocusAndSelectText = SecondSegment;
                        selectionStart = 0;
                        break;
                    case "SecondSegment":
                        ThirdSegment.Focus();
                        moveFocusAndSelectText = ThirdSegment;
                        selectionStart = 0;
                        break;
                    case "ThirdSegment":
                        LastSegment.Focus();
                        moveFocusAndSelectText = LastSegment;
                        selectionStart = 0;
                        break;
                }

                if (moveFocusAndSelectText != null)
                    moveFocusAndSelectText.Select(selectionStart, 0);
            }
            else if (e.Key == Key.Left && textBox.SelectionStart == 0)
            {
                // Left arrow at position 0 jumps to the previous box with the caret aimed at index
                // MaxLength, after its third digit. FirstSegment has no case.
                selectionStart = textBox.SelectionStart;

                switch (textBox.Name)
                {
                    case "LastSegment":
                        ThirdSegment.Focus();
                        moveFocusAndSelectText = ThirdSegment;
                        selectionStart = moveFocusAndSelectText.MaxLength;
                        break;
                    case "ThirdSegment":
                        SecondSegment.Focus();
                        moveFocusAndSelectText = SecondSegment;
                        selectionStart = moveFocusAndSelectText.MaxLength;
                        break;
                    case "SecondSegment":
                        FirstSegment.Focus();
                        moveFocusAndSelectText = FirstSegment;
                        selectionStart = moveFocusAndSelectText.MaxLength;
                        break;
                }

                if (moveFocusAndSelectText != null)
                    moveFocusAndSelectText.Select(selectionStart, 0);
            }
            else if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                // Only an already empty box jumps back. With "5" in ThirdSegment, the first
                // Backspace deletes the 5 in place, and the second, now on an empty box, moves to
                // the end of SecondSegment.
                if (textBox.Text.Length == 0)
                {
                    selectionStart = textBox.SelectionStart;

                    switch (textBox.Name)
                    {
                        case "LastSegment":
                            ThirdSegment.Focus();
                            moveFocusAndSelectText = ThirdSegment;
                            selectionStart = moveFocusAndSelectText.MaxLength;
                            break;
                        case "ThirdSegment":
                            SecondSegment.Focus();
                            moveFocusAndSelectText = SecondSegment;
                            selectionStart = moveFocusAndSelectText.MaxLength;
                            break;
                        case "SecondSegment":
                            FirstSegment.Focus();
                            moveFocusAndSelectText = FirstSegment;
                            selectionStart = moveFocusAndSelectText.MaxLength;
                            break;
                    }

                    if (moveFocusAndSelectText != null)
                        moveFocusAndSelectText.Select(selectionStart, 0);
                }
            }
        }

        private void CheckInputedText(object sender, TextCompositionEventArgs e)
        {
            // Cancels typed input unless it is all digits, so only 0–9 get through.
            e.Handled = !new Regex("^[0-9]+$").IsMatch(e.Text);
        }

        private void CheckExecutedCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Paste does not raise PreviewTextInput, so it is cancelled here to keep non-digits
            // out of the boxes. Other commands such as copy and cut still run.
            if (e.Command == ApplicationCommands.Paste)
                e.Handled = true;
        }
    }
}
