/*
 * Base of the module plug-ins the WPF app loads from DLLs (the WPF flavour of the one in
 * ConnectHub3/CommonUtility): DLLManager.CreateDefaultModuleControl/CreateSubModuleControl build a
 * sealed type deriving from it with (D2C call, accessor) for a default module or (printer, D2C call,
 * accessor) for a sub module. The main window puts the control in its module pane and the control's
 * icon in its icon column, and passes on every subscription plan change.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Interface;

namespace BrivaVo.CommonUtility
{
    public abstract class CommonUtilityControl : UserControl
    {
        /// <summary>
        /// The printer a sub module belongs to; null for a default module.
        /// </summary>
        protected PrinterModel? Model { get; }

        protected Func<JObject, Task<JObject>> D2CInvoke { get; }

        protected ILocalResourceAccessor Accessor { get; }

        /// <summary>
        /// Last subscription plan the app passed on.
        /// </summary>
        protected JObject? SubscriptionPlan { get; private set; }

        protected CommonUtilityControl(Func<JObject, Task<JObject>> d2cInvoke, ILocalResourceAccessor accessor)
            : this(null, d2cInvoke, accessor)
        {
        }

        protected CommonUtilityControl(PrinterModel? model, Func<JObject, Task<JObject>> d2cInvoke, ILocalResourceAccessor accessor)
        {
            Model = model;
            D2CInvoke = d2cInvoke;
            Accessor = accessor;
        }

        /// <summary>
        /// The module's entry in the main window's icon column.
        /// </summary>
        public abstract CommonUtilityIconControl GetIconControl();

        /// <summary>
        /// Called with the current plan when the module is loaded and whenever it changes.
        /// </summary>
        public virtual void NotifySubscription(JObject plan)
        {
            SubscriptionPlan = plan;
        }
    }
}
