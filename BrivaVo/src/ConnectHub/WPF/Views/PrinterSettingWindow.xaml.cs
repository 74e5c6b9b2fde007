/*
 * Code-behind for the printer settings window. It creates the view model, makes it the
 * DataContext, and subscribes to its events so the view model can close the window, show message
 * boxes and change its bound collections without touching WPF types. Collection changes are
 * marshalled onto the UI thread. Loading data waits for the Loaded event, by which time every
 * handler is attached. The four segment boxes act as one address field: only digits can be typed,
 * pasting is blocked, input advances after three characters, and arrow, Backspace and Delete keys
 * move between neighbouring segments at their edges.
 */
using BrivaVo.ConnectHub.WPF.ViewModels;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivaVo.ConnectHub.WPF.Views
{
    public partial class PrinterSettingWindow : Window
    {
        /// <summary>
        /// Owned by this window and created once in the constructor; every view model event is
        /// subscribed only there.
        /// </summary>
        private readonly VmPrinterSettingsWindow ViewModel;
        /// <summary>
        /// Holds the text a segment box had after its latest change. It is emptied whenever input
        /// advances to the next segment.
        /// </summary>
        private string _previousValue = string.Empty;

        public PrinterSettingWindow()
        {
            InitializeComponent();

            this.ViewModel = new VmPrinterSettingsWindow();
            this.DataContext = this.ViewModel;

            this.ViewModel.CloseWindow += () =>
            {
                this.Close();
            };

            // Returns the user's choice to the view model so it can branch on the clicked button.
            this.ViewModel.ShowMessageBox += (string msg, string title, MessageBoxButton button, MessageBoxImage image) =>
            {
                return MessageBox.Show(msg, title, button, image);
            };

            // Bound ObservableCollections must be changed on the UI thread. Dispatcher.Invoke
            // blocks the caller until the change is applied, so the view model sees the list
            // already updated when the event returns.
            this.ViewModel.AddAction += (ObservableCollection<VmPrinterSettingsWindow.PrinterItem> printerList, VmPrinterSettingsWindow.PrinterItem printerItem) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    printerList.Add(printerItem);
                });
            };

            this.ViewModel.RemoveAction += (ObservableCollection<VmPrinterSettingsWindow.PrinterItem> printerList, VmPrinterSettingsWindow.PrinterItem printerItem) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    printerList.Remove(printerItem);
                });
            };

            this.ViewModel.ClearAction += (ObservableCollection<VmPrinterSettingsWindow.PrinterItem> printerList) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    printerList.Clear();
                });
            };

            this.ViewModel.AddSettingAction += (ObservableCollection<VmPrinterSettingsWindow.StatusItem> settingList, VmPrinterSettingsWindow.StatusItem settingItem) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    settingList.Add(settingItem);
                });
            };

            this.ViewModel.ClearSettingAction += (ObservableCollection<VmPrinterSettingsWindow.StatusItem> settingList) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    settingList.Clear();
                });
            };

            // Selecting all in the first segment makes the next keystroke replace whatever address
            // was there.
            this.ViewModel.AddPrinterAction += () =>
            {
                this.FirstSegment.Focus();
                this.FirstSegment.SelectAll();
            };
        }

        /// <summary>
        /// Initialize runs only after the constructor has attached every handler, so events it
        /// raises during loading are not lost.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Initialize();
        }

        /// <summary>
        /// Only a change made while the drop-down is open enables the buttons. Selections set from
        /// code, such as when the status list is filled, leave them unchanged.
        /// </summary>
        private void PrinterStatus_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (this.StatusCombobox.IsDropDownOpen)
            {
                this.ViewModel.IsEnableOKButton = true;
                this.ViewModel.IsEnableApplyButton = true;
            }
        }

        /// <summary>
        /// When a segment reaches exactly three characters, focus moves to the next segment and
        /// that box is emptied. For example, typing 1, 9, 2 into FirstSegment triggers on the 2,
        /// and SecondSegment gets focus with empty text. Re-editing a full segment back to three
        /// characters therefore also wipes the segment after it.
        /// </summary>
        private void TextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            var currentTextBoxValue = textBox.Text;
            if (currentTextBoxValue != null)
            {
                var name = textBox.Name;
                if (!string.IsNullOrEmpty(currentTextBoxValue) && currentTextBoxValue.Length == 3)
                {
                    switch (name)
                    {
                        case "FirstSegment":
                            this._previousValue = string.Empty;
                            this.SecondSegment.Focus();
                            this.SecondSegment.Clear();
                            break;

                        case "SecondSegment":
                            this._previousValue = string.Empty;
                            this.ThirdSegment.Focus();
                            this.ThirdSegment.Clear();
                            this._previousValue = string.Empty;
                            break;

                        case "ThirdSegment":
                            this._previousValue = string.Empty;
                            this.LastSegment.Focus();
                            this.LastSegment.Clear();
                            break;

                        case "LastSegment":
                            // In the last segment there is no box to move to, so the caret is just
                            // placed after the third character with nothing selected.
                            LastSegment.Select(currentTextBoxValue.Length, 0);
                            break;
                        default:
                            break;
                    }
                }
                this._previousValue = currentTextBoxValue;
            }
        }

        /// <summary>
        /// Moves focus between segments when the caret reaches an edge. The key is not marked
        /// handled, so normal caret movement and deletion still happen inside a box.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            var index = textBox.SelectionStart;
            TextBox nextFocus = null;

            // Right moves on only when the caret is after the last character. The next box gets
            // its caret at position 0.
            if (e.Key == Key.Right && textBox.SelectionStart == textBox.Text.Length)
            {
                switch (textBox.Name)
                {
                    case "FirstSegment":
                        this.SecondSegment.Focus();
                        nextFocus = this.SecondSegment;
                        index = 0;
                        break;

                    case "SecondSegment":
                        this.ThirdSegment.Focus();
                        nextFocus = this.ThirdSegment;
                        index = 0;
                        break;

                    case "ThirdSegment":
                        this.LastSegment.Focus();
                        nextFocus = this.LastSegment;
                        index = 0;
                        break;

                    case "LastSegment":
                        break;

                    default:
                        break;
                }
                if (nextFocus != null)
                {
                    nextFocus.Select(index, 0);
                }
            }
            else if (e.Key == Key.Left && textBox.SelectionStart == 0)
            {
                // Left moves back only from position 0. The caret in the previous box is placed at
                // that box's MaxLength index.
                index = textBox.SelectionStart;
                switch (textBox.Name)
                {
                    case "LastSegment":
                        this.ThirdSegment.Focus();
                        nextFocus = this.ThirdSegment;
                        index = nextFocus.MaxLength;
                        break;

                    case "ThirdSegment":
                        this.SecondSegment.Focus();
                        nextFocus = this.SecondSegment;
                        index = nextFocus.MaxLength;
                        break;

                    case "SecondSegment":
                        this.FirstSegment.Focus();
                        nextFocus = this.FirstSegment;
                        index = nextFocus.MaxLength;
                        break;

                    case "FirstSegment":
                        break;

                    default:
                        break;
                }

                if (nextFocus != null)
                {
                    nextFocus.Select(index, 0);
                }
            }
            else if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                // Backspace or Delete jumps back only from an empty box. In a box with text, these
                // keys delete normally.
                if (textBox.Text.Length == 0)
                {
                    index = textBox.SelectionStart;
                    switch (textBox.Name)
                    {
                        case "LastSegment":
                            this.ThirdSegment.Focus();
                            nextFocus = this.ThirdSegment;
                            index = nextFocus.MaxLength;
                            break;

                        case "ThirdSegment":
                            this.SecondSegment.Focus();
                            nextFocus = this.SecondSegment;
                            index = nextFocus.MaxLength;
                            break;

                        case "SecondSegment":
                            this.FirstSegment.Focus();
                            nextFocus = this.FirstSegment;
                            index = nextFocus.MaxLength;
                            break;

                        case "FirstSegment":
                            break;

                        default:
                            break;
                    }

                    if (nextFocus != null)
                    {
                        nextFocus.Select(index, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects composed text that contains anything other than digits. Setting Handled keeps it
        /// out of the box; for example "7" is accepted and "x" is dropped.
        /// </summary>
        private void CheckInputedText(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Pasted text does not go through PreviewTextInput, so paste is cancelled to keep the
        /// digit-only rule.
        /// </summary>
        private void CheckExecutedCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
            }
        }
    }
}
