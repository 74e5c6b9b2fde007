/*
 * Something the view models can ask to show a window (the main window, or the sign-in and sign-up
 * browser windows) and await.
 */
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.WPF.Service
{
    public interface IShowWindowAsyncService
    {
        Task ShowWindowAsync();
    }
}
