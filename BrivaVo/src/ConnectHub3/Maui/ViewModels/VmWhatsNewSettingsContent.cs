/*
 * Backs the What's new settings screen with bindable properties and one command. On construction
 * it reads the display density and divides every base font size, spacing, switch margin and switch
 * scale by it, so the view binds to density-scaled values. The ShowWhatsNew command sends a
 * whatsnew request carrying the stored language preference to the cloud uploader and unwraps a url
 * from the nested JSON reply. When the connectivity check passes, it opens that url in the
 * browser, downloads the page and stores a hash of it under the WhatsNewHash preference.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// What‘s new設定画面ViewModel
    /// </summary>
    public partial class VmWhatsNewSettingsContent : ViewModel
    {
        #region Fields

        /// <summary>
        /// ローカルリソースアクセッサー
        /// </summary>
        private readonly ILocalResourceAccessor _accessor;

        /// <summary>
        /// What‘s new表示設定保存カラム名
        /// </summary>
        private const string COLUMN_SHOW_WHATSNEW = "ShowWhatsNew";

        /// <summary>
        /// What‘s newリンクボタンの背景色
        /// </summary>
        [ObservableProperty]
        private object _whatsNewLinkBackGroundColor = Colors.Transparent;

        /// <summary>
        /// とても特大サイズのフォントサイズ
        /// </summary>
        [ObservableProperty]
        private double _textSizeLL = 30d;

        /// <summary>
        /// 特大サイズのフォントサイズ
        /// </summary>
        [ObservableProperty]
        private double _textSizeL = 25d;

        /// <summary>
        /// M(標準）サイズのフォントサイズ
        /// </summary>
        [ObservableProperty]
        private double _textSizeM = 20d;

        /// <summary>
        /// S(小）サイズのフォントサイズ
        /// </summary>
        [ObservableProperty]
        private double _textSizeS = 15d;

        /// <summary>
        /// とても特大サイズの余白サイズ
        /// </summary>
        [ObservableProperty]
        private double _spaceLLL = 70d;

        /// <summary>
        /// 特大サイズの余白サイズ
        /// </summary>
        [ObservableProperty]
        private double _spaceLL = 50d;

        /// <summary>
        /// L(大）サイズの余白サイズ
        /// </summary>
        [ObservableProperty]
        private double _spaceL = 40d;

        /// <summary>
        /// M(標準）サイズの余白サイズ
        /// </summary>
        [ObservableProperty]
        private double _spaceM = 30d;

        /// <summary>
        /// S(小）サイズの余白サイズ
        /// </summary>
        [ObservableProperty]
        private double _spaceS = 20d;

        /// <summary>
        /// とても小さいサイズの余白サイズ
        /// </summary>
        [ObservableProperty]
        private double _spaceSS = 10d;

        /// <summary>
        /// スイッチの余白
        /// </summary>
        [ObservableProperty]
        private Thickness _switchMargin = new Thickness(0d, 0d, 50d, 0d);

        /// <summary>
        /// スイッチの拡大率
        /// </summary>
        [ObservableProperty]
        private double _switchScale = 1d;

        #endregion

        #region Constructors
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public VmWhatsNewSettingsContent()
        {
            _accessor = DIContainer.SQLiteAccessorInstance();
            // The field initializers hold the base sizes, which match a density of 1; this call
            // replaces them at once with the density-scaled values.
            UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        }
        #endregion

        #region Methods
        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize()
        {
            // Puts the link button background back to its initial transparent value.
            WhatsNewLinkBackGroundColor = Colors.Transparent;
        }

        /// <summary>
        /// 新着情報設定を保存する
        /// </summary>
        public async Task SaveSettings()
        {
        }

        /// <summary>
        /// What's newを表示する
        /// </summary>
        [RelayCommand]
        public async Task ShowWhatsNew()
        {
            // Stays empty unless every check below passes and the reply contains a url key.
            string whatsNewUrl = string.Empty;

            // 言語設定を取得する
            string language = Preferences.Default.Get("Language", "en-US");

            // The language falls back to en-US when no Language preference has been stored.
            var response = await DIContainer.CloudUploaderInstance().D2CInvoke(CreateGetWhatsNewUrlRequest(language));
            // A reply without values or without a result key ends the command silently.
            if (response.HasValues && response.ContainsKey("result"))
            {
                // The result must convert to true; false or null (null is treated as false by ??
                // false) ends the command.
                if (JsonParser.ToObject<bool?>(response["result"]) ?? false)
                {
                    if (response.ContainsKey("content"))
                    {
                        // The content value is itself a JSON string that holds the url, so it is
                        // parsed a second time below.
                        string? content = JsonParser.ToObject<string?>(response["content"]);
                        if (content != null)
                        {
                            // If parsing yields null, an empty object is used, which leaves
                            // whatsNewUrl empty.
                            var contentJson = JsonParser.FromObject<JObject>(content) ?? new JObject();

                            // jsonがある場合はurlを取得する
                            whatsNewUrl = (contentJson.ContainsKey("url")) ? contentJson["url"]?.ToString() ?? string.Empty : string.Empty;

                            // The browser is opened and the page fetched only when this check
                            // against the given address reports a connection; otherwise nothing
                            // else happens.
                            if (await Core.Utility.Network.IsConnectedNetwork(new()
                            {
                                BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204"),
                            }))
                            {
                                // Every exception in this block is discarded. If opening the
                                // browser throws, the stored hash is never cleared. If the
                                // download throws after the clear, the hash stays empty.
                                try
                                {
                                    // ブラウザーでWhat's Newを開く
                                    await Browser.Default.OpenAsync(whatsNewUrl);

                                    // ハッシュ値をクリアする
                                    Preferences.Default.Set("WhatsNewHash", string.Empty);

                                    // 少し待ってからハッシュ値を取得する
                                    await Task.Delay(100);

                                    // 新着情報取得タスクをスキップをさせるための値を初期化する
                                    string newHash = Preferences.Default.Get("WhatsNewHash", string.Empty);

                                    // The page is downloaded separately from the browser so its
                                    // text can be hashed; the hash is stored only after the
                                    // download succeeds.
                                    using (var client = new HttpClient())
                                    {
                                        // A download that takes longer than 10 seconds throws,
                                        // which the empty catch swallows.
                                        client.Timeout = TimeSpan.FromSeconds(10);

                                        // ページを取得する(タイムアウトは10秒)
                                        var pageContent = await client.GetStringAsync(whatsNewUrl);

                                        // ハッシュを生成する
                                        newHash = HashGenerator.GenerateHash(pageContent);
                                    }

                                    // ハッシュをPreferencesに保存する
                                    Preferences.Default.Set("WhatsNewHash", newHash);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 新着情報ページURL取得リクエストを生成
        /// </summary>
        /// <param name="language">言語</param>
        /// <returns>新着情報ページURL取得リクエスト</returns>
        private JObject CreateGetWhatsNewUrlRequest(string language)
        {
            // The request names the endpoint, the HTTP-style method and the language parameter
            // that D2CInvoke receives.
            return new JObject
            {
                ["endpoint"] = "whatsnew",
                ["method"] = "Get",
                ["param"] = new JObject
                {
                    ["language"] = language,
                }
            };
        }

        /// <summary>
        /// コンテンツの大きさを更新する
        /// </summary>
        /// <param name="density">画面の密度</param>
        public void UpdateContentsSize(double density)
        {
            // Each size is its base value divided by the density. For example, a density of 2
            // gives TextSizeLL 15, TextSizeS 7.5 and SpaceLLL 35. A density of 0 gives positive
            // infinity, because double division does not throw.
            TextSizeLL = 30d / density;
            TextSizeL = 25d / density;
            TextSizeM = 20d / density;
            TextSizeS = 15d / density;

            SpaceLLL = 70d / density;
            SpaceLL = 50d / density;
            SpaceL = 40d / density;
            SpaceM = 30d / density;
            SpaceS = 20d / density;
            SpaceSS = 10d / density;

            // This must run after SpaceLL is set, because it reads the new value. With a density
            // of 2, the right margin becomes 25.
            SwitchMargin = new Thickness(0d, 0d, SpaceLL, 0d);
            // The switch shrinks with the same factor, so a density of 2 gives a scale of 0.5.
            SwitchScale = 1d / density;
        }

        #endregion
    }
}
