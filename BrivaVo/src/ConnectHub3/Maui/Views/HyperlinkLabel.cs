/*
 * A label styled as a link, underlined and blue, that opens its Url through the platform launcher
 * when tapped. Url is a bindable property, so it can be set in code, as the splash popup does, or
 * by binding.
 */
namespace BrivaVo.ConnectHub3.Maui.Views;

/// <summary>
/// ハイパーリンクを表示するラベル
/// </summary>
public class HyperlinkLabel : Label
{
    /// <summary>
    /// URLのプロパティ
    /// </summary>
    public static readonly BindableProperty UrlProperty =
        BindableProperty.Create("Url", typeof(string), typeof(HyperlinkLabel));

    /// <summary>
    /// Gets or sets the URL to open when clicking on the hyperlink.
    /// URLを取得設定します。
    /// </summary>
    public string Url
    {
        get => (string)this.GetValue(UrlProperty);

        set => this.SetValue(UrlProperty, value);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HyperlinkLabel"/> class.
    /// </summary>
    public HyperlinkLabel()
    {
        this.TextDecorations = TextDecorations.Underline;
        this.TextColor = Colors.Blue;

        // The tap command reads Url at tap time, so changing Url later changes the target without
        // replacing the recognizer.
        this.GestureRecognizers.Add(
            new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // https://learn.microsoft.com/ja-jp/dotnet/maui/platform-integration/appmodel/launcher
                    await Launcher.OpenAsync(this.Url);
                }),
            });
    }
}
