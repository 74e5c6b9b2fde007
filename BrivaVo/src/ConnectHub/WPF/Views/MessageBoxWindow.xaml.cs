/*
 * Shows a message dialog whose content is built only when the window loads. Callers set Message or
 * fill TextBlock or RichTextBox, choose the buttons, an icon or an image stream, optional captions
 * and a preset Result, and then show the window. Window_Loaded fills the text, removes the close
 * box through Win32 style calls, sets the image, creates the buttons and swaps in the rich text
 * box, in that order. A click maps the button's name to a result, stores it in the shared result
 * field and closes the window, so callers read Result afterwards; before the window loads, that
 * same field chooses which button gets focus.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;

namespace BrivaVo.ConnectHub.WPF.Views
{
    /// <summary>
    /// MessageBoxWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        // 表示するメッセージ
        private string FMessage = string.Empty;

        // 表示するボタンの種類
        private MessageBoxButton? FButton = MessageBoxButton.OK;

        // 表示するアイコンの種類
        private MessageBoxImage FImage = MessageBoxImage.Information;

        // 処理結果
        private MessageBoxResult FResult;

        /// <summary>
        /// ストックアイコンID
        /// </summary>
        private enum StockIconId : int
        {
            /// <summary>
            /// These values are passed unchanged to SHGetStockIconInfo, so changing one changes the
            /// icon the shell returns.
            /// </summary>
            SIID_HELP = 23,
            SIID_WARNING = 78,
            SIID_INFO = 79,
            SIID_ERROR = 80,
        }
        /// <summary>
        /// ストックアイコンフラグ
        /// </summary>
        [Flags]
        private enum StockIconFlags : int
        {
            /// <summary>
            /// Large is zero, so it is simply the absence of Small; OR-ing Large into other flags
            /// changes nothing.
            /// </summary>
            Large = 0, // 大きいサイズを取得
            Small = 0x000000001, // 小さいサイズを取得
            ShellSize = 0x000000004, // システムメトリックで指定されたサイズを取得
            Handle = 0x000000100, // アイコンのハンドルを取得
            SystemIndex = 0x000004000, // システムイメージリスト内のインデックスを取得
            LinkOverlay = 0x000008000, // アイコンの左下にショートカットオーバーレイを追加
            Selected = 0x000010000, // 開いた状態、または選択した状態のアイコンを取得
        }
        /// <summary>
        /// ストックアイコン情報
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct StockIconInfo
        {
            /// <summary>
            /// The fields must keep this order and the sequential Unicode layout, because the
            /// struct is passed by ref to native code that fills it in place.
            /// </summary>
            public uint cbSize;
            public IntPtr hIcon;
            public int iSysImageIndex;
            public int iIcon;
            /// <summary>
            /// szPath is marshalled as an inline buffer of 260 UTF-16 characters, not as a pointer.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }
        /// <summary>
        /// アイコン情報を破棄
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
        /// <summary>
        /// ストックアイコン情報を取得
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Shell32.dll")]
        private static extern IntPtr SHGetStockIconInfo(StockIconId siid, StockIconFlags uFlags, ref StockIconInfo psii);

        /// <summary>
        /// The shell's stock icon as an image; null when the shell has none. The icon handle is
        /// destroyed once the image has been copied from it.
        /// </summary>
        private static ImageSource? GetStockIconById(StockIconId id, StockIconFlags flags)
        {
            var info = new StockIconInfo { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<StockIconInfo>() };
            if (SHGetStockIconInfo(id, flags | StockIconFlags.Handle, ref info) != IntPtr.Zero || info.hIcon == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                return Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        }


        // ウィンドウ制御
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);


        /// <summary>
        /// Plain text for the dialog. When non-empty, it also stops SetRichTextBox from replacing
        /// the text block.
        /// </summary>
        public string Message
        {
            get { return FMessage; }
            set { FMessage = value; }
        }

        /// <summary>
        /// Null means no buttons: SetupButton creates none and collapses the whole button row.
        /// </summary>
        public MessageBoxButton? Button
        {
            get { return FButton; }
            set { FButton = value; }
        }

        /// <summary>
        /// Values that the switch in SetupButtonImage does not map, such as None, show the
        /// information icon.
        /// </summary>
        public MessageBoxImage Image
        {
            get { return FImage; }
            set { FImage = value; }
        }

        /// <summary>
        /// This property has two roles. Set before the window loads, it chooses the initially
        /// focused button; after a click, it holds the clicked button's result. Left at its
        /// default, None, it focuses OK or Yes.
        /// </summary>
        public MessageBoxResult Result
        {
            get { return FResult; }
            set { FResult = value; }
        }

        /// <summary>
        /// Exposes the named text block so that callers can add Inlines before load; any inline
        /// makes Window_Loaded skip assigning Message.
        /// </summary>
        public TextBlock TextBlock
        {
            get
            {
                return PART_TextBlock;
            }
        }

        private Stream? FImageSource;
        /// <summary>
        /// When set, this stream is decoded at load time in place of the stock icon. A stream that
        /// fails to decode leaves the image empty.
        /// </summary>
        public Stream? ImageSource
        {
            get { return FImageSource; }
            set { FImageSource = value; }
        }

        private string[]? FCaptionText;
        /// <summary>
        /// Optional captions, taken by position: Yes, No, Cancel, or OK, Cancel. An array shorter
        /// than the button set makes every button use its default caption.
        /// </summary>
        public string[]? ButtonText
        {
            get { return FCaptionText; }
            set { FCaptionText = value; }
        }

        private RichTextBox? FRichTextBox;
        /// <summary>
        /// An externally built rich text box. It is shown only when Message is empty, and it is
        /// added as a child here, so it must not already belong to another parent.
        /// </summary>
        public RichTextBox? RichTextBox
        {
            get { return FRichTextBox; }
            set { FRichTextBox = value; }
        }

        // コンストラクタ
        public MessageBoxWindow()
        {
            this.InitializeComponent();
            // This foreground is inherited by the text block and the generated buttons unless they
            // set their own.
            Foreground = Brushes.Black;
        }

        /// <summary>
        /// ウィンドウロード
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // インラインタグが設定されていない場合メッセージを設定
            if (PART_TextBlock.Inlines.Count < 1)
            {
                // Runs only when no inlines were added, so rich inline content set through
                // TextBlock is never overwritten by the plain message.
                PART_TextBlock.Text = FMessage;
            }

            // 系統ボタン非表示
            HiddenCloseButton(e);
            // 画像設定
            SetupButtonImage();
            // ボタン設定
            SetupButton();
            // The preset only chooses focus; until a button is clicked, Result reports None.
            FResult = MessageBoxResult.None;
            // テキスト設定
            SetRichTextBox();
        }

        /// <summary>
        /// マウスイベント定義
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Calling DragMove from the left-button-down handler meets its requirement that the
            // left button is pressed, so the borderless area of the window can drag it.
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        /// <summary>
        /// ボタンの設定
        /// </summary>
        private void SetupButton()
        {
            // With no captions, each button set gets its default English captions. Creation order
            // sets the left-to-right order, and the primary button always comes first.
            if (ButtonText == null)
            {
                if (FButton == MessageBoxButton.OK)
                {
                    // OKボタン生成
                    CreateButton("btnOK", "OK");
                }
                else if (FButton == MessageBoxButton.OKCancel)
                {
                    // OK、キャンセルボタン生成
                    CreateButton("btnOK", "OK");
                    CreateButton("btnCancel", "Cancel");
                }
                else if (FButton == MessageBoxButton.YesNo)
                {
                    // はい、いいえボタン生成
                    CreateButton("btnYes", "Yes");
                    CreateButton("btnNo", "No");
                }
                else if (FButton == MessageBoxButton.YesNoCancel)
                {
                    // はい、いいえ、キャンセルボタン生成
                    CreateButton("btnYes", "Yes");
                    CreateButton("btnNo", "No");
                    CreateButton("btnCancel", "Cancel");
                }
            }
            else
            {
                if (FButton == MessageBoxButton.OK)
                {
                    // The length checks are all-or-nothing. For example, YesNoCancel with two
                    // captions fails the check against 3, so all three buttons use Yes, No and
                    // Cancel.
                    if (ButtonText.Length < 1)
                    {
                        CreateButton("btnOK", "OK");
                    }
                    else
                    {
                        CreateButton("btnOK", ButtonText[0]);
                    }
                }
                else if (FButton == MessageBoxButton.OKCancel)
                {
                    if (ButtonText.Length < 2)
                    {
                        CreateButton("btnOK", "OK");
                        CreateButton("btnCancel", "Cancel");
                    }
                    else
                    {
                        CreateButton("btnOK", ButtonText[0]);
                        CreateButton("btnCancel",ButtonText[1]);
                    }
                    // OK、キャンセルボタン生成
                }
                else if (FButton == MessageBoxButton.YesNo)
                {
                    if (ButtonText.Length < 2)
                    {
                        CreateButton("btnYes", "Yes");
                        CreateButton("btnNo", "No");
                    }
                    else
                    {
                        CreateButton("btnYes", ButtonText[0]);
                        CreateButton("btnNo", ButtonText[1]);
                    }
                }
                else if (FButton == MessageBoxButton.YesNoCancel)
                {
                    if (ButtonText.Length < 3)
                    {
                        CreateButton("btnYes", "Yes");
                        CreateButton("btnNo", "No");
                        CreateButton("btnCancel", "Cancel");
                    }
                    else
                    {
                        CreateButton("btnYes", ButtonText[0]);
                        CreateButton("btnNo", ButtonText[1]);
                        CreateButton("btnCancel", ButtonText[2]);
                    }
                }

            }
            // ボタンを表示しない場合はボタンエリアを隠す
            if (FButton == null)
            {
                // Collapsing the button row removes its space, and the star-sized text row takes
                // the whole height.
                ButtonGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                // This 10-unit spacer is added after the buttons, so it keeps them away from the
                // right edge of the right-aligned panel.
                Border border = new Border();
                border.Width = 10;
                PART_BottomStackPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// ボタンイベント定義
        /// </summary>
        private void button_Click(object sender, EventArgs e)
        {
            // Any other sender, or a name not listed here, leaves the result unchanged but still
            // closes the window.
            Button? button = sender as Button;
            if( button != null)
            {
                if( button.Name == "btnOK")
                {
                    FResult = MessageBoxResult.OK;
                }
                else if( button.Name == "btnCancel")
                {
                    FResult = MessageBoxResult.Cancel;
                }
                else if (button.Name == "btnYes")
                {
                    FResult = MessageBoxResult.Yes;
                }
                else if (button.Name == "btnNo")
                {
                    FResult = MessageBoxResult.No;
                }
                else if (button.Name == "CloseButton")
                {
                    // A button named CloseButton counts as Cancel, the same as btnCancel.
                    FResult = MessageBoxResult.Cancel;
                }
            }

            // The window closes on every click, so each button ends the dialog after its result is
            // stored.
            Close();
        }


        /// <summary>
        /// ボタンの生成
        /// </summary>
        private void CreateButton(string name, string caption)
        {
            // ボタンの作成
            Button button = new Button();
            // The name is the only link between a button and its result in button_Click, so these
            // strings must match the names tested there.
            button.Name = name;
            button.Width = 100;
            button.Content = caption;
            button.Margin = new Thickness(0, 5, 4, 5);
            button.Click += this.button_Click;
            this.PART_BottomStackPanel.Children.Add(button);

            // 初期フォーカスを置くボタンを指定
            if (FResult == MessageBoxResult.None)
            {
                // Focus is set while each button is created, so the last matching button keeps it.
                // For example, with Result preset to Cancel and OKCancel buttons, only btnCancel
                // matches and receives focus.
                if (name == "btnOK" || name == "btnYes")
                {
                    Keyboard.Focus(button);
                }
            }
            else if (FResult == MessageBoxResult.OK)
            {
                if (name == "btnOK")
                {
                    Keyboard.Focus(button);
                }
            }
            else if (FResult == MessageBoxResult.Cancel)
            {
                if (name == "btnCancel")
                {
                    Keyboard.Focus(button);
                }
            }
            else if (FResult == MessageBoxResult.Yes)
            {
                if (name == "btnYes")
                {
                    Keyboard.Focus(button);
                }
            }
            else if (FResult == MessageBoxResult.No)
            {
                if (name == "btnNo")
                {
                    Keyboard.Focus(button);
                }
            }
        }


        /// <summary>
        /// ボタン画像の設定
        /// </summary>
        private void SetupButtonImage()
        {
            // ボタンイメージの設定
            StockIconId sIconId;
            // Starting from the information icon gives an icon even when the switch falls to
            // default.
            sIconId = StockIconId.SIID_INFO;
            switch (FImage)
            {
                case MessageBoxImage.Information:
                    sIconId = StockIconId.SIID_INFO;
                    break;
                case MessageBoxImage.Error:
                    sIconId = StockIconId.SIID_ERROR;
                    break;
                case MessageBoxImage.Question:
                    sIconId = StockIconId.SIID_HELP;
                    break;
                case MessageBoxImage.Warning:
                    sIconId = StockIconId.SIID_WARNING;
                    break;
                default:
                    break;
            }

            // イメージファイル未設定ならアイコン表示
            if (ImageSource == null)
            {
                // 指定されたアイコンを取得
                PART_Image.Source = GetStockIconById(sIconId, StockIconFlags.Large);

            }
            else
            {
                // イメージを表示
                PART_Image.Source = GetImageSourceFromStream(ImageSource);
            }



        }

        /// <summary>
        /// テキスト
        /// </summary>
        private void SetRichTextBox()
        {
            if (FMessage != string.Empty)
            {
                return;
            }
            if( FRichTextBox == null)
            {
                return;
            }
            PART_TextBlock.IsEnabled = false;
            PART_TextBlock.Visibility = Visibility.Collapsed;
            FRichTextBox.Margin = new Thickness(10, 10, 10, 10);
            // With vertical centering, a short rich text box lines up with the icon in the
            // horizontal top panel.
            FRichTextBox.VerticalAlignment = VerticalAlignment.Center;
            var text = new TextRange( FRichTextBox.Document.ContentStart, FRichTextBox.Document.ContentEnd ).Text;
            // Counts the pieces of the document's plain text between newline characters, as a
            // rough line count.
            var textList = text.Split('\n').ToList();
            // More than 20 pieces caps the box at 150 units with a visible scroll bar. For
            // example, 25 pieces gives a fixed 150-unit box that scrolls, while 10 pieces lets it
            // size to its content.
            if ( textList.Count > 20 )
            {
                FRichTextBox.Height = 150;
                FRichTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;

            }
            // The box is appended after the image and the collapsed text block, so it appears to
            // the right of the icon.
            PART_TopStackPanel.Children.Add( FRichTextBox );
        }



        /// <summary>
        /// This runs during Loaded, after the native window exists, so WindowInteropHelper returns
        /// a real handle.
        /// </summary>
        private void HiddenCloseButton(EventArgs e)
        {
            // ウィンドウのソースが初期化できる状態であるかを示す値を取得または設定します
            base.OnSourceInitialized(e);

            // 現在のウィンドウのハンドルを取得
            IntPtr hWnd = new WindowInteropHelper(this).Handle;

            // ウィンドウのスタイルを取得
            int nPreStyle = GetWindowLong(hWnd, -16/*GWL_STYLE*/);

            // The mask keeps every style bit except one and writes the rest back unchanged.
            nPreStyle &= unchecked((int)0xfff7ffff); // ×ボタンを無効化

            // ウィンドウのスタイルを更新
            SetWindowLong(hWnd, -16/*GWL_STYLE*/, nPreStyle);
        }


        /// <summary>
        /// Stream(Binary)をBitmapSourceに変換する
        /// </summary>
        /// <param name="stream">画像データのストリーム</param>
        /// <returns>BitmapSource型</returns>
        private BitmapSource GetImageSourceFromStream(Stream stream)
        {
            // source to BitmapSource
            BitmapSource bitmapSource = null;

            // BitmapCacheOption.OnLoad reads the whole stream now, so the bitmap does not depend
            // on the stream after this call. Any decode error yields null, and the image stays
            // empty.
            try
            {
                // ストリームをBitmapFrameに変換する
                bitmapSource = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch (Exception)
            {
                return null;
            }

            // return
            return bitmapSource;
        }

        /// <summary>
        /// This can be called after loading to replace the shown text. A null or empty text is
        /// ignored, so it never clears the message.
        /// </summary>
        public void UpdateMessage(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Updating the field as well keeps Message consistent. If called before loading,
                // it also stops SetRichTextBox from showing the rich text box.
                FMessage = text;
                PART_TextBlock.Text = text;
            }
        }

    }
}
