/*
 * Stands in for CommunityToolkit.Maui: showing a popup from a page, with or without awaiting the
 * value it is closed with.
 */
namespace CommunityToolkit.Maui.Views
{
    public static class PopupExtensions
    {
        public static void ShowPopup<TPopup>(this Page page, TPopup popup) where TPopup : Popup
        {
            _ = popup.Show(page);
        }

        public static Task<object?> ShowPopupAsync<TPopup>(this Page page, TPopup popup) where TPopup : Popup
        {
            return popup.Show(page);
        }
    }
}
