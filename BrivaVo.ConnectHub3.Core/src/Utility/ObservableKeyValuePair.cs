/*
 * One entry of an ObservableDictionary: a fixed key and a value that raises PropertyChanged
 * ("Value") when replaced. Converts implicitly to KeyValuePair so it can be enumerated as one.
 */
using System.ComponentModel;

namespace BrivaVo.ConnectHub3.Core.Utility
{
    public class ObservableKeyValuePair<TKey, TValue> : INotifyPropertyChanged
    {
        private TValue _value;

        public ObservableKeyValuePair(TKey key, TValue value)
        {
            Key = key;
            _value = value;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public TKey Key { get; }

        public TValue Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValue>.Default.Equals(_value, value)) return;
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public static implicit operator KeyValuePair<TKey, TValue>(ObservableKeyValuePair<TKey, TValue> pair)
            => new KeyValuePair<TKey, TValue>(pair.Key, pair.Value);
    }
}
