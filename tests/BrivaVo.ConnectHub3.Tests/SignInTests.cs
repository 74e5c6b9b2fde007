/*
 * The sign-in job: the app's AzureAccountManager (from DIContainer) against the sign-in service
 * stand-in, driven through the MAUI sign-in popup where the user goes through it: a right password
 * signs in and saves the login encrypted, a wrong one or a mail address the popup refuses leaves the
 * user signed out with the popup's message; a new start signs in silently from the saved login; the
 * company context and access token come from the signed-in token; sign-out clears the saved login;
 * sign-up on the service's own page (the WPF app's embedded browser, played here) signs in as the new
 * user, and a mail address already known is refused there.
 * Every test ends signed out.
 */
using System.Text;
using System.Text.RegularExpressions;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Security;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Models.Initializer;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using CommunityToolkit.Maui.Views;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrivaVo.ConnectHub3.Tests.Steps;

namespace BrivaVo.ConnectHub3.Tests
{
    public class SignInTests
    {
        private const string Mail = "admin@company.example", UserName = "admin@brivavo.example", Password = "Passw0rd!";
        private static readonly List<bool> signOuts = new();

        private static void OnSignOut(bool signedIn) => signOuts.Add(signedIn);

        private static async Task<List<ResourceList>> SavedLogins() =>
            await DIContainer.SQLiteAccessorInstance().ReadData("SigninInfo", new ResourceList());

        /// <summary>Opens the sign-in popup on a page and types the mail address and password in its entries; Next on the
        /// address stage waits for the popup's check to end, and on the password stage for the sign-in.</summary>
        private sealed class Flow
        {
            public readonly SigninFlowPopup Popup = new();
            public readonly Task<object?> Closed;
            public VmSigninFlowPopup Vm => (VmSigninFlowPopup)Popup.BindingContext;
            public Flow() => Closed = new ContentPage().ShowPopupAsync(Popup);

            public async Task Mail(string mail)
            {
                await Until(() => Vm.NextButtonVisible); // the popup lays out its first stage on a worker thread
                Popup.FindByName<Entry>("MailAddressEntry").Text = mail;
                await Vm.NextButtonCommand.ExecuteAsync(null);
                await Until(() => Vm.PrevButtonEnable);
            }

            public async Task Password(string password)
            {
                Popup.FindByName<Entry>("PasswordEntry").Text = password;
                await Vm.NextButtonCommand.ExecuteAsync(null);
                await Until(() => Vm.PrevButtonEnable || Closed.IsCompleted);
            }
        }

        /// <summary>
        /// Plays the browser MSAL hands the service's pages to: gets the page at the authorize address,
        /// fills in its form's fields and posts them there, and returns the redirect it is given; a page
        /// shown again is kept and the window closed, as a user would.
        /// </summary>
        private sealed class Browser(Dictionary<string, string> fields) : ICustomWebUi
        {
            private static readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            public string Page = "";

            public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
            {
                string form = await client.GetStringAsync(authorizationUri, cancellationToken);
                var names = Regex.Matches(form, "<input [^>]*name=\"(\\w+)\"").Select(m => m.Groups[1].Value);
                var answer = await client.PostAsync(authorizationUri, new FormUrlEncodedContent(names.ToDictionary(n => n, n => fields[n])), cancellationToken);
                if (answer.Headers.Location is Uri location) return location;
                Page = await answer.Content.ReadAsStringAsync(cancellationToken);
                throw new MsalClientException("authentication_canceled", "The user closed the window.");
            }
        }

        [Fact]
        public async Task Sign_up_on_the_services_page_signs_in_as_the_new_user_with_its_company_and_a_known_mail_is_refused()
        {
            await AppHost.Start();
            var manager = DIContainer.AccountManagerInstance();
            string mail = $"new-{Guid.NewGuid():N}@company.example";
            var fields = new Dictionary<string, string> { ["email"] = mail, ["password"] = "N3w-Passw0rd", ["company"] = "New Company" };
            try
            {
                Assert.True(await manager.SignUp(new Browser(fields)));
                var context = (await manager.CompanyContext())!;
                Assert.Equal((true, mail, "New Company"), (context.IsSignin, context.EmailAddress, context.CompanyName));
                await manager.SignOut();

                var again = new Browser(fields);
                Assert.False(await manager.SignUp(again));
                Assert.Contains("already exists", again.Page);
                Assert.False(manager.IsSignIn);
            }
            finally
            {
                await manager.SignOut();
            }
        }

        [Fact]
        public async Task The_right_password_in_the_popup_signs_in_and_saves_the_login_encrypted()
        {
            await AppHost.Start();
            var manager = DIContainer.AccountManagerInstance();
            int signIns = 0;
            Action onSignIn = () => signIns++;
            manager.AddSignInNotification(onSignIn);
            try
            {
                var flow = new Flow();
                await flow.Mail(Mail);
                Assert.True(flow.Vm.PasswordVisibility);
                Assert.Equal(Mail, flow.Vm.MailAddressText);
                await flow.Password(Password);

                Assert.Equal(true, await flow.Closed.WaitAsync(TimeSpan.FromSeconds(30)));
                Assert.True(manager.IsSignIn);
                Assert.Equal(1, signIns);
                var saved = Assert.Single(await SavedLogins()).Data;
                Assert.Equal(UserName, saved.Find(x => x.Title == "ID")!.Data);
                string stored = (string)saved.Find(x => x.Title == "Password")!.Data;
                Assert.NotEqual(Password, stored);
                Assert.Equal(Password, new RSACryptoServiceManager().Decrypt(stored));
            }
            finally
            {
                manager.RemoveSignInNotification(onSignIn);
                await manager.SignOut();
            }
        }

        [Fact]
        public async Task A_wrong_password_leaves_the_user_signed_out_with_the_popups_message_and_a_retry()
        {
            await AppHost.Start();
            var manager = DIContainer.AccountManagerInstance();
            try
            {
                var flow = new Flow();
                await flow.Mail(Mail);
                await flow.Password("wrong-password");

                Assert.False(flow.Closed.IsCompleted);
                Assert.False(manager.IsSignIn);
                Assert.True(flow.Vm.MessageVisibility);
                Assert.Equal(Text("SigninFlow_FailedToSignin"), flow.Vm.MessageText);

                // Prev goes back to the password with the looked-up user name kept.
                await flow.Vm.PrevButtonCommand.ExecuteAsync(null);
                await Until(() => flow.Vm.NextButtonVisible);
                await flow.Password(Password);
                Assert.Equal(true, await flow.Closed.WaitAsync(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                await manager.SignOut();
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("nobody@company.example")]
        public async Task A_mail_address_that_is_empty_or_unknown_is_refused_by_the_popup(string mail)
        {
            await AppHost.Start();
            var flow = new Flow();
            await flow.Mail(mail);

            Assert.False(flow.Vm.NextButtonVisible);
            Assert.Equal(Text("SigninFlow_FailedToProcessMailaddress"), flow.Vm.MessageText);
            Assert.False(DIContainer.AccountManagerInstance().IsSignIn);
            await flow.Vm.PrevButtonCommand.ExecuteAsync(null);
            await Until(() => flow.Vm.MailAddressEntryVisibility && flow.Vm.NextButtonVisible);
        }

        [Fact]
        public async Task A_new_start_signs_in_silently_from_the_saved_login()
        {
            var manager = await SignIn();
            var restarted = new AzureAccountManager(new AccountManagerInitializer());
            try
            {
                Assert.True(await restarted.SignIn(false));
                Assert.True(restarted.IsSignIn);
            }
            finally
            {
                await restarted.SignOut();
                await manager.SignOut();
            }
        }

        [Fact]
        public async Task After_sign_in_the_company_context_and_access_token_come_from_the_token()
        {
            var manager = await SignIn();
            try
            {
                var context = (await manager.CompanyContext())!;
                Assert.True(context.IsSignin);
                Assert.Equal(("company-0001", "Example Company", Mail), (context.CompanyIdentifier, context.CompanyName, context.EmailAddress));

                string token = (await manager.AccessToken())!;
                var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
                var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '='))));
                Assert.Equal("company-0001", (string?)claims["extension_CompanyId"]);
            }
            finally
            {
                await manager.SignOut();
            }
        }

        [Fact]
        public async Task Sign_out_notifies_and_clears_the_saved_login()
        {
            var manager = await SignIn();
            manager.AddSignOutNotification(OnSignOut);
            signOuts.Clear();

            Assert.True(await manager.SignOut());

            Assert.False(manager.IsSignIn);
            Assert.Equal(new[] { false }, signOuts);
            // The code replaces the saved login with one empty login.
            var saved = Assert.Single(await SavedLogins()).Data;
            Assert.Equal("", saved.Find(x => x.Title == "ID")!.Data);
            Assert.False((await manager.CompanyContext())!.IsSignin);
            Assert.Equal("", await manager.AccessToken());
            Assert.False(await new AzureAccountManager(new AccountManagerInitializer()).SignIn(false));
        }
    }
}
