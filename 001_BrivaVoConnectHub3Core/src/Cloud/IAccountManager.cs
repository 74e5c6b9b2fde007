/*
 * Contract for the account service. It exposes the sign-in state and the current subscription plan
 * as JSON, and hands out an access token and a company context on demand. It also runs the
 * sign-in, sign-up, sign-out and password-reset flows. Other components use it to register
 * callbacks for sign-in, sign-out and plan changes.
 */
using System;
using System.Threading.Tasks;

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
        Task<bool> SignOut();
        Task<bool> ResetPassword();
        bool SetSigninInfo(string id, string pass, bool isEncrypted = false);
    }
}
