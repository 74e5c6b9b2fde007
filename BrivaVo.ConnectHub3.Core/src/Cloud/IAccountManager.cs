/*
 * Contract for the account service. It exposes the sign-in state and the current subscription plan
 * as JSON, and hands out an access token and a company context on demand. It also runs the
 * sign-in, sign-up, sign-out and password-reset flows. Other components use it to register
 * callbacks for sign-in, sign-out and plan changes.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Identity.Client.Extensibility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Core.Cloud
{
    public interface IAccountManager
    {
        bool IsSignIn { get; set; }
        JObject SubscriptionPlan { get; set; }

        Task<string?> AccessToken();
        Task<CompanyContext?> CompanyContext();
        void AddSignInChangedNotification(Action<bool> notifyAction);
        void RemoveSignInChangedNotification(Action<bool> notifyAction);
        /// <summary>
        /// Plan-change listeners are asynchronous and receive the new plan, while the sign-in and
        /// sign-out listeners are plain synchronous actions.
        /// </summary>
        void AddSubscriptionPlanChangedNotification(Func<JObject, Task> notifyAction);
        void RemoveSubscriptionPlanChangedNotification(Func<JObject, Task> notifyAction);
        void AddSignOutNotification(Action<bool> notifyAction);
        void AddSignInNotification(Action notifyAction);
        void RemoveSignInNotification(Action notifyAction);
        Task<bool> SignIn(bool intaractive);
        Task<bool> SignUp();
        /// <summary>
        /// Sign-in and sign-up through the service's own pages, shown by the caller's web UI
        /// (the WPF app's embedded browser window).
        /// </summary>
        Task<bool> SignIn(ICustomWebUi webUi);
        Task<bool> SignUp(ICustomWebUi webUi);
        Task<bool> SignOut();
        Task<bool> ResetPassword();
        bool SetSigninInfo(string id, string pass, bool isEncrypted = false);
        /// <summary>
        /// The SendGrid API key from the setting BRIVAVO_SENDGRID_API_KEY; empty when unset.
        /// </summary>
        string GetSendGridAPIKey();
    }
}
