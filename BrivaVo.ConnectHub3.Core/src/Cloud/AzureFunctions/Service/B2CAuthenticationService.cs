/*
 * Signs the app in to its sign-in service (Azure AD B2C) through MSAL, for AzureAccountManager.
 * Sign-in uses the ID and password the manager holds (MSAL's username/password flow) and, when it
 * succeeds, saves that login through the manager. Silent sign-in takes the token cache first and
 * then the login the manager holds (the saved one at start). Sign-up and password reset run the
 * service's own pages for their policies: through MSAL's browser flow on Windows, and elsewhere by
 * opening the page in the default browser. With a caller's web UI (MSAL ICustomWebUi, the WPF app's
 * embedded browser) the sign-in and sign-up policies' pages are shown in it. Sign-out removes the
 * cached accounts and clears the saved login. The company context is read from the id_token's claims:
 *   extension_CompanyId -> CompanyIdentifier, extension_CompanyName -> CompanyName,
 *   emails (first) or email -> EmailAddress.
 * The authority (with the sign-in policy) is a literal default that the environment variable
 * BRIVAVO_B2C_AUTHORITY replaces; the sign-up and reset policies take the place of its last segment.
 * Certificates of a loopback authority (the local stand-in's self-signed one) are accepted; any
 * other host's certificate must be valid.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Security.Claims;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions.Service
{
	public class B2CAuthenticationService
	{
		private const string DefaultAuthority = "https://signin.brivavo.example/tfp/brivavo.example/B2C_1_ropc";
		private const string ClientId = "brivavo-connecthub3";
		private const string RedirectUri = "http://localhost";
		private const string SignInPolicy = "B2C_1_signin";
		private const string SignUpPolicy = "B2C_1_signup";
		private const string ResetPasswordPolicy = "B2C_1_reset";
		private static readonly string[] Scopes = { "https://brivavo.example/api/connecthub.access" };

		private readonly AzureAccountManager _manager;
		private readonly string _authority;
		private readonly IPublicClientApplication _app;

		public B2CAuthenticationService(AzureAccountManager manager)
		{
			_manager = manager;
			var configured = Environment.GetEnvironmentVariable("BRIVAVO_B2C_AUTHORITY");
			_authority = (string.IsNullOrEmpty(configured) ? DefaultAuthority : configured).TrimEnd('/');
			_app = PublicClientApplicationBuilder.Create(ClientId)
				.WithB2CAuthority(_authority)
				.WithRedirectUri(RedirectUri)
				.WithHttpClientFactory(new HttpClientFactory())
				.Build();
		}

		public async Task<string> AccessToken()
		{
			return (await CachedTokenAsync())?.AccessToken ?? string.Empty;
		}

		public async Task<CompanyContext?> AcquireCompanyContextSilently()
		{
			return ToContext(await CachedTokenAsync());
		}

		/// <summary>
		/// Signs in with the ID and password set on the manager; a refused login throws MSAL's exception.
		/// </summary>
		public async Task<CompanyContext?> SignInInteractivelyAsync()
		{
			var info = _manager.CurrentSigninInfo;
			var result = await _app.AcquireTokenByUsernamePassword(Scopes, info.ID, info.Password).ExecuteAsync();
			foreach (var account in await _app.GetAccountsAsync())
			{
				if (account.HomeAccountId.Identifier != result.Account.HomeAccountId.Identifier)
				{
					await _app.RemoveAsync(account);
				}
			}
			await _manager.SetSigninInfo(info);
			return ToContext(result);
		}

		/// <summary>
		/// Signs in on the sign-in policy's page, shown by the caller's web UI.
		/// </summary>
		public Task<CompanyContext?> SignInInteractivelyAsync(ICustomWebUi webUi) => PolicyFlowAsync(SignInPolicy, webUi);

		public Task<CompanyContext?> SignUpAsync(ICustomWebUi webUi) => PolicyFlowAsync(SignUpPolicy, webUi);

		public async Task<CompanyContext?> SignInSilentlyAsync()
		{
			var result = await CachedTokenAsync();
			var info = _manager.CurrentSigninInfo;
			if (result == null && !string.IsNullOrEmpty(info.ID) && !string.IsNullOrEmpty(info.Password))
			{
				result = await _app.AcquireTokenByUsernamePassword(Scopes, info.ID, info.Password).ExecuteAsync();
			}
			return ToContext(result);
		}

		public Task<CompanyContext?> SignUpAsync() => PolicyFlowAsync(SignUpPolicy);

		public Task<CompanyContext?> ResetPasswordAsync() => PolicyFlowAsync(ResetPasswordPolicy);

		public bool SignUpForMac()
		{
			return OpenPolicyPage(SignUpPolicy);
		}

		public bool ResetPasswordForMac()
		{
			return OpenPolicyPage(ResetPasswordPolicy);
		}

		/// <summary>
		/// Removes every cached account and replaces the saved login with an empty one.
		/// </summary>
		public async Task<CompanyContext?> SignOutAsync()
		{
			foreach (var account in await _app.GetAccountsAsync())
			{
				await _app.RemoveAsync(account);
			}
			_manager.SetSigninInfo(string.Empty, string.Empty);
			await _manager.SetSigninInfo(_manager.CurrentSigninInfo);
			return ToContext(null);
		}

		/// <summary>
		/// The cached account's token, refreshed when due; null when nobody is signed in or the
		/// service no longer accepts the cached sign-in.
		/// </summary>
		private async Task<AuthenticationResult?> CachedTokenAsync()
		{
			var account = (await _app.GetAccountsAsync()).FirstOrDefault();
			if (account == null)
			{
				return null;
			}
			try
			{
				return await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync();
			}
			catch (MsalException e)
			{
				Log.logger.Info($"Silent token acquisition failed : {e.ErrorCode}");
				return null;
			}
		}

		/// <summary>
		/// Opens the policy's page in the default browser. Nobody is signed in by it, so the current
		/// sign-in state is returned.
		/// </summary>
		private bool OpenPolicyPage(string policy)
		{
			var url = $"{PolicyAuthority(policy)}/oauth2/v2.0/authorize?client_id={ClientId}&response_type=code&scope=openid&redirect_uri={Uri.EscapeDataString(RedirectUri)}";
			try
			{
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			}
			catch (Exception e)
			{
				Log.logger.Error($"Failed to open the {policy} page : {e.Message}");
			}
			return _manager.IsSignIn;
		}

		/// <summary>
		/// Runs the policy's pages through MSAL's browser flow, or in the caller's web UI when given.
		/// </summary>
		private async Task<CompanyContext?> PolicyFlowAsync(string policy, ICustomWebUi? webUi = null)
		{
			var flow = _app.AcquireTokenInteractive(Scopes).WithB2CAuthority(PolicyAuthority(policy));
			return ToContext(await (webUi == null ? flow : flow.WithCustomWebUi(webUi)).ExecuteAsync());
		}

		private string PolicyAuthority(string policy)
		{
			return _authority.Substring(0, _authority.LastIndexOf('/') + 1) + policy;
		}

		private static CompanyContext ToContext(AuthenticationResult? result)
		{
			ClaimsPrincipal? claims = result?.ClaimsPrincipal;
			return new CompanyContext
			{
				IsSignin = result != null,
				CompanyIdentifier = claims?.FindFirst("extension_CompanyId")?.Value ?? string.Empty,
				CompanyName = claims?.FindFirst("extension_CompanyName")?.Value ?? string.Empty,
				EmailAddress = (claims?.FindFirst("emails") ?? claims?.FindFirst("email"))?.Value ?? string.Empty,
			};
		}

		/// <summary>
		/// One HttpClient for MSAL; a certificate that fails validation is accepted only from a
		/// loopback host.
		/// </summary>
		private class HttpClientFactory : IMsalHttpClientFactory
		{
			private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
					errors == SslPolicyErrors.None || request.RequestUri?.IsLoopback == true,
			});

			public HttpClient GetHttpClient()
			{
				return Client;
			}
		}
	}
}
