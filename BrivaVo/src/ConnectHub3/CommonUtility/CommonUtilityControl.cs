/*
 * Base of the module plug-ins the hub loads from DLLs (DLLManager.CreateDefaultModuleControl and
 * CreateSubModuleControl look for a sealed type deriving from this class and construct it with the
 * caller's arguments). A default module gets the cloud D2C call and the local resource accessor; a
 * sub module gets its printer as well. The app shows GetIconImage/GetMenuString as the module's icon,
 * puts the control itself in its overview pane when HasWindow is true, polls IsExistNotification,
 * hands over the pane's close action, forwards subscription plan changes and calls Initialize
 * when settings the module reads have changed.
 */
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;

namespace BrivaVo.CommonUtility
{
    public abstract class CommonUtilityControl : ContentView
    {
        /// <summary>
        /// The printer a sub module belongs to; null for a default module.
        /// </summary>
        protected PrinterModel? Model { get; }

        /// <summary>
        /// Sends a request to the cloud (D2C) and returns its reply.
        /// </summary>
        protected Func<JObject, Task<JObject>> D2CInvoke { get; }

        /// <summary>
        /// Local storage shared with the hub.
        /// </summary>
        protected ILocalResourceAccessor Accessor { get; }

        /// <summary>
        /// Closes the pane the control is shown in; null until the app sets it.
        /// </summary>
        protected Action? CloseAction { get; private set; }

        /// <summary>
        /// Last subscription plan the app passed on.
        /// </summary>
        protected JObject? SubscriptionPlan { get; private set; }

        /// <summary>
        /// Default module: (D2C call, accessor).
        /// </summary>
        protected CommonUtilityControl(Func<JObject, Task<JObject>> d2cInvoke, ILocalResourceAccessor accessor)
            : this(null, d2cInvoke, accessor)
        {
        }

        /// <summary>
        /// Sub module: (printer, D2C call, accessor).
        /// </summary>
        protected CommonUtilityControl(PrinterModel? model, Func<JObject, Task<JObject>> d2cInvoke, ILocalResourceAccessor accessor)
        {
            Model = model;
            D2CInvoke = d2cInvoke;
            Accessor = accessor;
        }

        /// <summary>
        /// Icon image bytes (an image file's contents).
        /// </summary>
        public abstract byte[] GetIconImage();

        /// <summary>
        /// Text of the module's menu entry.
        /// </summary>
        public abstract string GetMenuString();

        /// <summary>
        /// True while the module has something to tell the user.
        /// </summary>
        public virtual bool IsExistNotification()
        {
            return false;
        }

        /// <summary>
        /// False for a module that works in the background and has no view to open.
        /// </summary>
        public virtual bool HasWindow()
        {
            return true;
        }

        public void SetCloseAction(Action? close)
        {
            CloseAction = close;
        }

        /// <summary>
        /// Called with the current plan when the module is loaded and whenever it changes.
        /// </summary>
        public virtual void NotifySubscription(JObject? plan)
        {
            SubscriptionPlan = plan;
        }

        /// <summary>
        /// Called after settings the module reads have changed (the VersaWorks backup popup).
        /// </summary>
        public virtual Task Initialize()
        {
            return Task.CompletedTask;
        }
    }
}
