/*
 * Stands in for a vendor module plug-in (NotificationUtility.dll): a default module (built with the
 * cloud D2C call and the local accessor) that shows the company's cloud notifications. Initialize
 * reads them (D2C Get "notifications"); the notification flag is up while there are any. Its icon
 * is a placeholder PNG. Notifications(argument) is callable through DLLManager.SubModuleInvoke and
 * gives them all, or the newest {"count": n}. Built twice from this file: against the MAUI base
 * (NotificationUtility.csproj) and, with WPF defined, against the WPF app's base
 * (NotificationUtility.Wpf.csproj), where the icon is a CommonUtilityIconControl and the control
 * reads the notifications itself when it is built, since that app calls no Initialize.
 */
using BrivaVo.Common.Interface;
using BrivaVo.CommonUtility;
#if WPF
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Label = System.Windows.Controls.TextBlock;
#else
using Microsoft.Maui.Controls;
#endif
using Newtonsoft.Json.Linq;

namespace BrivaVo.NotificationUtility
{
    public sealed class NotificationUtilityControl : CommonUtilityControl
    {
        private static readonly byte[] Icon = ReadIcon();
        private readonly Label _label = new Label();
        private JArray _notifications = new JArray();

        public NotificationUtilityControl(Func<JObject, Task<JObject>> d2cInvoke, ILocalResourceAccessor accessor)
            : base(d2cInvoke, accessor)
        {
            Content = _label;
            Show();
#if WPF
            _ = Initialize();
#endif
        }

#if WPF
        public override CommonUtilityIconControl GetIconControl() =>
            new CommonUtilityIconControl { Content = new Image { Source = BitmapFrame.Create(new MemoryStream(Icon)) } };

        public async Task Initialize()
#else
        public override byte[] GetIconImage() => Icon;

        public override string GetMenuString() => "Notifications";

        public override bool IsExistNotification() => _notifications.Count > 0;

        public override async Task Initialize()
#endif
        {
            var reply = await D2CInvoke(new JObject { ["endpoint"] = "notifications", ["method"] = "Get", ["param"] = new JObject() });
            if (reply["result"]?.Value<bool>() == true && JToken.Parse(reply["content"]?.ToString() ?? "[]") is JArray list)
                _notifications = list;
            Show();
        }

        /// <summary>
        /// A copy of the notifications kept: the newest "count" of them when the argument gives one,
        /// all for an empty object (DLLManager hands module functions an object).
        /// </summary>
        public JToken Notifications(JToken argument) =>
            argument["count"] is JToken count ? new JArray(_notifications.TakeLast(count.Value<int>()).Select(n => n.DeepClone())) : _notifications.DeepClone();

        private void Show() => _label.Text = $"{_notifications.Count} notification(s)";

        private static byte[] ReadIcon()
        {
            using var stream = typeof(NotificationUtilityControl).Assembly.GetManifestResourceStream("icon.png")!;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
