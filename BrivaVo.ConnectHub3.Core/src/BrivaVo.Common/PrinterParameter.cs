/*
 * The printer's settings and readings by name (e.g. "VER", "FIRMWARE_VERSION", "SECURITY"), as
 * its model last learned them. Values are plain values or JSON tokens; a JObject value can be
 * descended by key. Only the owning model writes (through PrinterModel.SetParameter); every
 * change raises PropertyChanged with the parameter's name.
 */
using System.Collections.Concurrent;
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common
{
    public class PrinterParameter : NotificationObject
    {
        private readonly ConcurrentDictionary<string, object?> _values = new ConcurrentDictionary<string, object?>();

        /// <summary>
        /// The value stored under name, or null when the printer has not reported it.
        /// </summary>
        public object? GetParameter(string name)
        {
            return _values.TryGetValue(name, out var value) ? value : null;
        }

        internal void SetParameter(string name, object? value)
        {
            if (_values.TryGetValue(name, out var old)
                && (old is JToken a && value is JToken b ? JToken.DeepEquals(a, b) : Equals(old, value)))
                return;
            _values[name] = value;
            RaisePropertyChanged(name);
        }
    }
}
