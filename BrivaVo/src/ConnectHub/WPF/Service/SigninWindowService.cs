/*
 * Runs sign-in through the shared account manager, using an embedded browser window 600 by 600
 * that is centred on the owner.
 */
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Identity.Client;
using BrivaVo.ConnectHub.WPF.Models;

namespace BrivaVo.ConnectHub.WPF.Service
{
    internal class SigninWindowService : IShowWindowAsyncService
    {
        public Window _owner;
        
        public SigninWindowService(Window owner)
        {
            _owner = owner;
        }
        public async Task ShowWindowAsync()
        {
            ICustomWebUi webUi = new SigninService.EmbeddedBrowserWebUi(_owner, "SignIn", 600, 600, WindowStartupLocation.CenterOwner);

            var account = DIContainer.AccountManagerInstance();
            
            // The returned task finishes only when SignIn on the account manager finishes, so
            // callers can await it before they check the sign-in state.
            await account.SignIn(webUi);
            
        }
    }
}
