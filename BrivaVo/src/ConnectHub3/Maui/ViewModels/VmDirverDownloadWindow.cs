/*
 * Fetches the USB driver list from the cloud in one request, turns each valid entry into a
 * DownloadItem appended to DriverList, and exposes sizes divided by the display density for the
 * view to bind to. OpenDownloadLink must be assigned before Initialize runs, because each item
 * captures the action's value when it is created. DownloadItem derives from this view model, so
 * every item runs the same density scaling and carries its own Url and DriverName, and its
 * OpenLink command passes that Url to the captured action.
 */
using System.Collections.ObjectModel;
using BrivaVo.ConnectHub3.Maui.Models;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using Microsoft.Maui.Devices;

namespace BrivaVo.ConnectHub3.Maui.ViewModels;

public partial class VmDirverDownloadWindow : ViewModel
{
    /// <summary>
    /// ダウンロードリスト
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DownloadItem> _driverList = new ObservableCollection<DownloadItem>();

    /// <summary>
    /// 選択されたURL
    /// </summary>
    [ObservableProperty]
    private string _url = string.Empty;

    /// <summary>
    /// 選択されたドライバー名
    /// </summary>
    [ObservableProperty]
    private string _driverName = string.Empty;

    /// <summary>
    /// OKボタンの色
    /// </summary>
    [ObservableProperty]
    private object _okButtonColor = "#4472C4";

    /// <summary>
    /// サイズ3L
    /// </summary>
    [ObservableProperty]
    private double _size3L = 50;

    /// <summary>
    /// サイズLL
    /// </summary>
    [ObservableProperty]
    private double _sizeLL = 40;

    /// <summary>
    /// サイズL
    /// </summary>
    [ObservableProperty]
    private double _sizeL = 30;

    /// <summary>
    /// サイズM
    /// </summary>
    [ObservableProperty]
    private double _sizeM = 20;

    /// <summary>
    /// サイズS
    /// </summary>
    [ObservableProperty]
    private double _sizeS = 10;

    /// <summary>
    /// ボタン高さ
    /// </summary>
    [ObservableProperty]
    private double _buttonHeight = 20;

    /// <summary>
    /// ボタン幅
    /// </summary>
    [ObservableProperty]
    private double _buttonWidth = 100;

    /// <summary>
    /// ボタンフォントサイズ
    /// </summary>
    [ObservableProperty]
    private double _buttonFontSize = 14;

    /// <summary>
    /// 表示エリア高さ
    /// </summary>
    [ObservableProperty]
    private double _viewAreaHeight = 150;

    /// <summary>
    /// アイテム高さ
    /// </summary>
    [ObservableProperty]
    private double _itemHeight = 25;

    /// <summary>
    /// アイテムフォントサイズ
    /// </summary>
    [ObservableProperty]
    private double _itemFontSize = 12;

    /// <summary>
    /// マージン1
    /// </summary>
    [ObservableProperty]
    private Thickness _margin1 = new Thickness(0, 0, 10, 0);

    /// <summary>
    /// マージン2
    /// </summary>
    [ObservableProperty]
    private Thickness _margin2 = new Thickness(10, 0);

    /// <summary>
    /// ウィンドウを閉じるためのAction
    /// </summary>
    public Action CloseWindow { get; set; }

    /// <summary>
    /// ダウンロードリンクを開くためのACtion
    /// </summary>
    public Action<string> OpenDownloadLink { get; set; }

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public VmDirverDownloadWindow()
    {
        // Scaling runs in the constructor, so the sizes match the main display before any binding
        // reads them, and this also happens for every DownloadItem.
        this.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
    }

    /// <summary>
    /// 初期化
    /// </summary>
    /// <returns></returns>
    public async Task Initialize()
    {
        // The request names the endpoint, the HTTP method and an empty parameter object.
        JObject param = new JObject()
        {
            ["endpoint"] = "usbdriver/list",
            ["method"] = "Get",
            ["param"] = new JObject(),
        };
        JObject json = await DIContainer.CloudUploaderInstance().D2CInvoke(param);
        // Nothing is added unless the reply has values, a "result" key and a true result, so a
        // failed or empty reply leaves DriverList as it was.
        if (json.HasValues == true && json.ContainsKey("result") == true)
        {
            bool? result = JsonParser.ToObject<bool?>(json["result"]);
            if (result == true && json.ContainsKey("content") == true)
            {
                // "content" holds the array as a JSON string, so it is read as a string first and
                // then parsed into a JArray.
                JArray contentArray = JsonParser.FromObject<JArray>(JsonParser.ToObject<string>(json["content"]));
                if (contentArray != null)
                {
                    // Items are appended without clearing the list, so calling Initialize twice
                    // lists every driver twice.
                    foreach (JToken item in contentArray)
                    {
                        // Entries that are not objects, or that lack a "view" key, are skipped.
                        if (item is JObject itemObj && itemObj.ContainsKey("view") == true)
                        {
                            string view = JsonParser.ToObject<string>(itemObj["view"]);
                            if (view != null && itemObj.ContainsKey("url"))
                            {
                                string url = JsonParser.ToObject<string>(itemObj["url"]);
                                // The view text must be non-empty, but an empty url string is
                                // still accepted.
                                if (url != null && string.IsNullOrEmpty(view) == false)
                                {
                                    // アイテムをリストに追加する
                                    this.DriverList.Add(new DownloadItem(view, url, this.OpenDownloadLink));
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// コンテンツサイズ更新
    /// </summary>
    /// <param name="density"></param>
    public void UpdateContentsSize(double density)
    {
        // Each value is its base size divided by the density; for a density of 2, Size3L becomes
        // 25 and ButtonWidth becomes 50.
        this.Size3L = 50 / density;
        this.SizeLL = 40 / density;
        this.SizeL = 30 / density;
        this.SizeM = 20 / density;
        this.SizeS = 10 / density;

        this.ButtonHeight = 20 / density;
        this.ButtonWidth = 100 / density;
        this.ButtonFontSize = 14 / density;
        this.ViewAreaHeight = 150 / density;
        this.ItemHeight = 25 / density;
        this.ItemFontSize = 12 / density;
        // Only the right edge gets a margin, scaled the same way.
        this.Margin1 = new Thickness(0, 0, 10 / density, 0);
        // Left and right both get the scaled value, and top and bottom get zero.
        this.Margin2 = new Thickness(10 / density, 0);
    }

    /// <summary>
    /// OKボタン
    /// </summary>
    [RelayCommand]
    public void OkClicked(Popup popup)
    {
        // Closes the popup passed in as the command parameter.
        popup.Close();
    }

    /// <summary>
    /// ダウンロードリンクを開く
    /// </summary>
    [RelayCommand]
    public void OpenLink()
    {
        // On a DownloadItem, Url is the driver's link; when no action was assigned, nothing
        // happens.
        this.OpenDownloadLink?.Invoke(this.Url);
    }


    /// <summary>
    /// クラス定義: ダウンロードアイテム
    /// </summary>
    public class DownloadItem : VmDirverDownloadWindow
    {
        /// <summary>
        /// インスタンス化
        /// </summary>
        /// <param name="drivername"></param>
        /// <param name="url"></param>
        /// <param name="invoker"></param>
        public DownloadItem(string drivername, string url, Action<string> invoker)
        {
            // Backing fields are set directly, so no change notifications are raised while the
            // item is being built.
            this._url = url;
            this._driverName = drivername;
            this.OpenDownloadLink = invoker;
        }
    }
}
