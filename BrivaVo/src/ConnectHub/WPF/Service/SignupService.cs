/*
 * Sign-up shows its page in the same embedded browser window as sign-in, so
 * SignupService.EmbeddedBrowserWebUi is SigninService's; the account manager picks the policy.
 */
namespace BrivaVo.ConnectHub.WPF.Service
{
    public class SignupService : SigninService
    {
    }
}
