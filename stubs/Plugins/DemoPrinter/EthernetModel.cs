/*
 * Stands in for the vendor's base of network printer models (shipped inside their model plug-ins).
 * The hub finds it by its simple name: PrinterCommander sets BRestricted by reflection on models
 * deriving from a type named EthernetModel while the printer's TLS certificate is not trusted.
 */
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using Newtonsoft.Json.Linq;

namespace BrivaVo.DemoPrinter
{
    public abstract class EthernetModel : PrinterModel
    {
        private bool _restricted;

        protected EthernetModel(string machineid, Func<SocketCommand, bool> enqueue, ILocalResourceAccessor accessor,
            Func<JObject, Task<bool>> modelNotificationInvoker, Func<JObject, Task<JObject>> modelD2CInvoker,
            Func<JObject, Task<JObject>> subModuleInvoker)
            : base(machineid, enqueue, accessor, modelNotificationInvoker, modelD2CInvoker, subModuleInvoker)
        {
        }

        /// <summary>True while the hub distrusts the printer's certificate; raises PropertyChanged on a change.</summary>
        public bool BRestricted
        {
            get => _restricted;
            set
            {
                if (_restricted == value) return;
                _restricted = value;
                RaisePropertyChanged();
                OnRestrictedChanged();
            }
        }

        protected abstract void OnRestrictedChanged();
    }
}
