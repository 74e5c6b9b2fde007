/*
 * Shows the owner window on its UI thread unless the window is already active.
 */
using System.Threading.Tasks;
using System.Windows;

namespace BrivaVo.ConnectHub.WPF.Service
{
    public class OpenWindowService : IShowWindowAsyncService
    {
        private readonly Window _owner;

        public OpenWindowService(Window owner)
        {
            _owner = owner;
        }

        public bool IsWindowActive()
        {
            return _owner.IsActive;
        }

        /// <summary>
        /// Dispatcher.Invoke returns once Show returns, so the task is already complete and
        /// awaiting it does not wait for the window to close.
        /// </summary>
        public Task ShowWindowAsync()
        {
            _owner.Dispatcher.Invoke(() =>
            {
                if (_owner.IsActive == false)
                {
                    _owner.Show();
                }
            });
            return Task.CompletedTask;
        }
    }
}
