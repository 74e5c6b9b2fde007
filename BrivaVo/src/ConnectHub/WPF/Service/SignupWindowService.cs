/*
 * Runs registration through the shared account manager, using an embedded browser window 600 by
 * 825 that is centred on the owner.
 */
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client.Extensibility;
using BrivaVo.ConnectHub.WPF.Models;

namespace BrivaVo.ConnectHub.WPF.Service
{
    internal class SignupWindowService : IShowWindowAsyncService
    {
        public Window _owner;
        
        public SignupWindowService(Window owner)
        {
            _owner = owner;
        }
        public async Task ShowWindowAsync()
        {
            ICustomWebUi webUi= new SignupService.EmbeddedBrowserWebUi(_owner, "SignUp", 600, 825, WindowStartupLocation.CenterOwner);
            var account = DIContainer.AccountManagerInstance();
            
            // Awaiting this method completes only when SignUp on the account manager completes.
            await account.SignUp(webUi);
            
        }
    }
}
