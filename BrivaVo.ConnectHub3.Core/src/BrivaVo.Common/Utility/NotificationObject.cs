/*
 * Base class for objects that tell bindings and other listeners when one of their properties has
 * changed. Subclasses call RaisePropertyChanged from a setter, with no argument to use the
 * setter's own name or with an explicit property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrivaVo.Common.Utility
{
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
