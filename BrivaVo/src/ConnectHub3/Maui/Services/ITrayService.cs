/*
 * Contract for the tray icon service, which is given a window to set up and then opens or closes
 * it.
 */
using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.Services
{
	public interface ITrayService
	{
		// トレイ初期化
		public Task Initialize(Window window);

		// トレイをクリックした時に実行する関数
		public Action ClickHandler { get; set; }

		// ウインドウを開く
		public void OpenWindow();

		// ウインドウを閉じる
		public void CloseWindow();
	}
}
