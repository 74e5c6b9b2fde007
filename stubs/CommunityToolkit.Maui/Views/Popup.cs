/*
 * Stands in for CommunityToolkit.Maui: the popup element. Its Content is a logical child, so the
 * content inherits the popup's BindingContext. Plain net10.0 MAUI draws nothing, so showing a
 * popup means making it a logical child of its page until Close/CloseAsync detaches it,
 * completes the pending ShowPopupAsync task with the given result and raises Closed.
 */
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Views
{
    [ContentProperty(nameof(Content))]
    public class Popup : Element
    {
        private View? content;
        private TaskCompletionSource<object?>? result;

        public View? Content
        {
            get => content;
            set
            {
                if (content != null)
                {
                    RemoveLogicalChild(content);
                }
                content = value;
                if (value != null)
                {
                    AddLogicalChild(value);
                }
                OnPropertyChanged();
            }
        }

        public Size Size { get; set; }

        public Color Color { get; set; } = Colors.White;

        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Center;

        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Center;

        public event EventHandler? Closed;

        /// <summary>Attaches the popup to the page; the task completes when the popup is closed.</summary>
        internal Task<object?> Show(Page page)
        {
            if (result != null)
            {
                throw new InvalidOperationException("The popup is already shown.");
            }
            result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            page.AddLogicalChild(this);
            return result.Task;
        }

        public void Close(object? result = null)
        {
            var pending = this.result;
            this.result = null;
            (Parent as Element)?.RemoveLogicalChild(this);
            pending?.TrySetResult(result);
            Closed?.Invoke(this, EventArgs.Empty);
        }

        public Task CloseAsync(object? result = null)
        {
            Close(result);
            return Task.CompletedTask;
        }
    }
}
