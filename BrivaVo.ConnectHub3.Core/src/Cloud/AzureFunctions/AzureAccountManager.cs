/*
 * Keeps the app's cloud sign-in state and its saved login, and passes sign-in, sign-up, sign-out,
 * password reset and token requests to B2CAuthenticationService. The constructor starts loading
 * the stored ID and RSA-encrypted password without waiting for it to finish. Every public
 * operation therefore first waits in WaitInitialize until CurrentSigninInfo is set. Each operation
 * copies the service's result into IsSignIn, whose setter fires listeners only when the value
 * changes. Saving replaces all stored rows with one newly encrypted record.
 */
using Microsoft.Identity.Client.Extensibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions.Service;
using BrivaVo.ConnectHub3.Core.Security;
using BrivaVo.ConnectHub3.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions
{
	public class AzureAccountManager : IAccountManager
	{
		private readonly B2CAuthenticationService service;
		private readonly RSACryptoServiceManager rsa;
		/// <summary>
		/// Listener lists; the Add methods below keep each handler at most once in a list.
		/// </summary>
		private Action<bool> NotifySignInChanged;
		private Action<bool> NotifySignOut;
		private Func<JObject, Task> NotifySubscriptionPlanChanged;
		/// <summary>
		/// signin
		/// </summary>
		private Action NotifySignIn;

		/// <summary>
		/// Stays null until Initialize finishes (or WaitInitialize times out), and holds the
		/// password in plain form.
		/// </summary>
		internal SigninInfo CurrentSigninInfo { get; set; }

		private bool _isSignIn = false;
		public bool IsSignIn
		{
			get { return _isSignIn; }
			// Example, true to false: NotifySignInChanged(false), then plan listeners get
			// FreePlan, then NotifySignOut(false), then the SubscriptionPlan reset fires plan
			// listeners again. Setting false while already false skips the first block but still
			// resets the plan and notifies plan listeners.
			set
			{
				if (value != _isSignIn)
				{
					_isSignIn = value;
					NotifySignInChanged?.Invoke(_isSignIn);
					if (!_isSignIn)
					{
						// The Task returned by the plan listener is not awaited, so the setter
						// goes on while listeners run.
						NotifySubscriptionPlanChanged?.Invoke(FreePlan);
						// サインアウト時を通知
						NotifySignOut?.Invoke(_isSignIn);
					}
					else
					{
						NotifySignIn?.Invoke();
					}
				}

				if (!_isSignIn)
				{
					SubscriptionPlan = new JObject();
				}
			}
		}

		/// <summary>
		/// One static empty object is shared by all instances and handed to every listener on
		/// sign-out.
		/// </summary>
		private static JObject FreePlan = new JObject();

		/// <summary>
		/// 現在のサブスクリプション情報
		/// </summary>
		private JObject _subscriptionPlan = new JObject();

		public JObject SubscriptionPlan
		{
			get
			{
				return _subscriptionPlan;
			}
			// Notifies on every assignment, even when the same object is assigned again.
			set
			{
				_subscriptionPlan = value;
				NotifySubscriptionPlanChanged?.Invoke(_subscriptionPlan);
			}
		}

		public AzureAccountManager(IAccountManagerInitializer initializer)
		{
			service = new B2CAuthenticationService(this);
			rsa = new RSACryptoServiceManager();
			_initializer = initializer;
			_accessor = _initializer.GetLocalResourceAccessorInstance();

			// Not awaited: the constructor returns while the table is still being read, so
			// CurrentSigninInfo may be null for a while.
			Initialize();
		}

		private readonly IAccountManagerInitializer _initializer;
		private readonly ILocalResourceAccessor _accessor;
		private readonly string TABLE_SIGNIN_INFO = "SigninInfo";

		private readonly string COLUMN_ID = "ID";

		private readonly string COLUMN_PASSWORD = "Password";

		private async Task Initialize()
		{
			await InitializeSigninInfoTable();

			// Only the first row is used; SetSigninInfo(SigninInfo) keeps the table to one row by
			// deleting all rows before it writes.
			SigninInfoTableRecord record = (await ReadSigninInfoRecord()).FirstOrDefault();
			if (record != null)
			{
				// Passing true makes SigninInfo decrypt the stored password straight away.
				CurrentSigninInfo = new SigninInfo(rsa, record.ID, record.Password, true);
			}
			else
			{
				CurrentSigninInfo = new SigninInfo(rsa, string.Empty, string.Empty, false);
			}
		}

		private class SigninInfoTableRecord
		{
			public string ID { get; set; } = string.Empty;

			public string Password { get; set; } = string.Empty;
		}

		/// <summary>
		/// Polls every 100 ms. After 30 seconds (about 300 polls) it installs an empty login and
		/// returns false, so callers go on instead of waiting forever.
		/// </summary>
		private async Task<bool> WaitInitialize()
		{
			int timeoutSec = 30;
			var signinStart = DateTimeOffset.Now;
			while (CurrentSigninInfo == null)
			{
				await Task.Delay(100);
				if (signinStart.AddSeconds(timeoutSec) < DateTimeOffset.Now)
				{
					CurrentSigninInfo = new SigninInfo(rsa, string.Empty, string.Empty, false);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A null id reads every row. Rows that lack either column are dropped.
		/// </summary>
		private async Task<List<SigninInfoTableRecord>> ReadSigninInfoRecord(string id = null)
		{
			var query = new ResourceList();
			if (id != null)
			{
				query.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = id });
			}
			var infos = await _accessor.ReadData(TABLE_SIGNIN_INFO, query);
			var ret = new List<SigninInfoTableRecord>();
			foreach (var item in infos)
			{
				var ID = item.Data.Find(x => x.Title == COLUMN_ID)?.Data?.ToString();
				var Password = item.Data.Find(x => x.Title == COLUMN_PASSWORD)?.Data?.ToString();

				if ((ID != null) && (Password != null))
				{
					ret.Add(new SigninInfoTableRecord { ID = ID, Password = Password });

				}
			}
			return ret;
		}

		/// <summary>
		/// ID goes in the first list and Password in the second, and both are declared as TEXT.
		/// </summary>
		private async Task InitializeSigninInfoTable()
		{
			var query = new ResourceList();
			var cols = new ResourceList();
			query.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = string.Empty });
			cols.Data.Add(new ResourceList.Resource { Title = COLUMN_PASSWORD, DataType = "TEXT", Data = string.Empty });
			await _accessor.Initialize(TABLE_SIGNIN_INFO, query, cols);
		}

		/// <summary>
		/// Matches rows by ID and rewrites only their Password.
		/// </summary>
		private async Task UpdateSigninInfoRecord(SigninInfoTableRecord record)
		{
			var data = new ResourceList();
			data.Data.Add(new ResourceList.Resource { Title = COLUMN_PASSWORD, DataType = "TEXT", Data = record.Password });
			var query = new ResourceList();
			query.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = record.ID });
			await _accessor.UpdateData(TABLE_SIGNIN_INFO, query, data);
		}

		private async Task CreateSigninInfoRecord(SigninInfoTableRecord record)
		{
			var data = new ResourceList();
			data.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = record.ID });
			data.Data.Add(new ResourceList.Resource { Title = COLUMN_PASSWORD, DataType = "TEXT", Data = record.Password });
			await _accessor.CreateData(TABLE_SIGNIN_INFO, data);
		}

		private async Task DeleteSigninInfoRecord(string id)
		{
			var data = new ResourceList();
			data.Data.Add(new ResourceList.Resource { Title = COLUMN_ID, DataType = "TEXT", Data = id });
			await _accessor.DeleteData(TABLE_SIGNIN_INFO, data);
		}

		/// <summary>
		/// Holds one login; Password is kept decrypted in memory and is encrypted again only when
		/// it is saved.
		/// </summary>
		internal class SigninInfo
		{
			private readonly RSACryptoServiceManager _rsa;

			[JsonProperty("id")]
			public string ID { get; set; }

			[JsonProperty("password")]
			public string Password { get; set; }

			public SigninInfo(RSACryptoServiceManager rsa, string id, string password, bool isEncrypted = false)
			{
				_rsa = rsa;
				ID = id;
				Password = password;

				// If decryption throws, DecryptPassword returns false and Password keeps the
				// stored ciphertext.
				if (isEncrypted)
				{
					DecryptPassword();
				}
			}

			/// <summary>
			/// Returns an empty string when encryption throws, so a failed encryption saves an
			/// empty password.
			/// </summary>
			public string GetEncryptPassword()
			{
				try
				{
					return _rsa.Encrypt(Password);
				}
				catch
				{
					return string.Empty;
				}
			}

			private bool DecryptPassword()
			{
				try
				{
					Password = _rsa.Decrypt(Password);
					return true;
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Deletes every stored row, then creates a single row with the password encrypted again
		/// through GetEncryptPassword.
		/// </summary>
		internal async Task SetSigninInfo(SigninInfo info)
		{
			var records = await ReadSigninInfoRecord();
			foreach (var item in records)
			{
				await DeleteSigninInfoRecord(item.ID);
			}

			await CreateSigninInfoRecord(new SigninInfoTableRecord
			{
				ID = info.ID,
				Password = info.GetEncryptPassword(),
			});
		}

		/// <summary>
		/// Changes only the in-memory login without writing to the table, and always returns true.
		/// </summary>
		public bool SetSigninInfo(string id, string password, bool isEncrypted = false)
		{
			CurrentSigninInfo = new SigninInfo(rsa, id, password, isEncrypted);
			return true;
		}

		/// <summary>
		/// アクセストークンを取得します。
		/// </summary>
		/// <returns>アクセストークン</returns>
		public async Task<string> AccessToken()
		{
			// Waits first so that the service finds CurrentSigninInfo set.
			await WaitInitialize();

			return await service.AccessToken();
		}

		public async Task<CompanyContext> CompanyContext()
		{
			await WaitInitialize();

			CompanyContext? context = await service.AcquireCompanyContextSilently();

			// Copies the service's sign-in state, which may fire the IsSignIn listeners.
			IsSignIn = context.IsSignin;

			return context;
		}

		/// <summary>
		/// サインインを行う
		/// </summary>
		public async Task<bool> SignIn(bool intaractive = false)
		{
            try
            {
				await WaitInitialize();

				CompanyContext? context;

				// Interactive sign-in goes through the service's interactive flow; otherwise the
				// service tries to sign in silently.
				if (intaractive)
				{
					context = await service.SignInInteractivelyAsync();
				}
				else
				{
					context = await service.SignInSilentlyAsync();
				}

				IsSignIn = context.IsSignin;

				Log.logger.Info($"Result of signin process : {IsSignIn}");
				
				return IsSignIn;
            }
            catch (Microsoft.Identity.Client.MsalServiceException)
            {
				return false;
            }
            catch (Microsoft.Identity.Client.MsalClientException)
            {
				return false;
            }
            catch (Exception e)
            {
				Console.WriteLine(e.Message);
				return false;
            }
		}

		/// <summary>
		/// サインアップを行う
		/// </summary>
		public async Task<bool> SignUp()
		{
			await WaitInitialize();
			
            try
            {
				await WaitInitialize();

				// On Windows the result comes from a CompanyContext; elsewhere the service returns
				// the sign-in flag directly. Only MSAL exceptions are caught here, so other
				// exceptions reach the caller.
				if (OperatingSystem.IsWindows())
				{
					CompanyContext? context = await service.SignUpAsync();

					IsSignIn = context.IsSignin;
				}
				else
				{
					IsSignIn = service.SignUpForMac();
				}

				return IsSignIn;
			}
            catch (Microsoft.Identity.Client.MsalServiceException)
            {
				return false;
            }
            catch (Microsoft.Identity.Client.MsalClientException)
            {
				return false;
            }
		}

		/// <summary>
		/// サインイン/サインアップを行う (pages shown by the caller's web UI)
		/// </summary>
		public Task<bool> SignIn(ICustomWebUi webUi) => SignInWithWebUi(() => service.SignInInteractivelyAsync(webUi));

		public Task<bool> SignUp(ICustomWebUi webUi) => SignInWithWebUi(() => service.SignUpAsync(webUi));

		private async Task<bool> SignInWithWebUi(Func<Task<CompanyContext?>> flow)
		{
			try
			{
				await WaitInitialize();
				IsSignIn = (await flow()).IsSignin;
				Log.logger.Info($"Result of signin process : {IsSignIn}");
				return IsSignIn;
			}
			catch (Microsoft.Identity.Client.MsalException)
			{
				// Includes the user closing the browser window (authentication_canceled).
				return false;
			}
		}

		public string GetSendGridAPIKey()
		{
			return Environment.GetEnvironmentVariable("BRIVAVO_SENDGRID_API_KEY") ?? string.Empty;
		}

		/// <summary>
		/// サインアウトを行う
		/// </summary>
		public async Task<bool> SignOut()
		{
			await WaitInitialize();

			CompanyContext? context = await service.SignOutAsync();

			IsSignIn = context.IsSignin;

			// Inverted, so true means the account is now signed out; exceptions are not caught.
			return !IsSignIn;
		}

		/// <summary>
		/// パスワードのリセットを行う
		/// </summary>
		public async Task<bool> ResetPassword()
		{
            try
            {
				await WaitInitialize();

				// Same platform split as SignUp: the flag set here is whatever sign-in state the
				// reset flow leaves.
				if (OperatingSystem.IsWindows())
				{
					CompanyContext? context = await service.ResetPasswordAsync();

					IsSignIn = context.IsSignin;
				}
				else
				{
					IsSignIn = service.ResetPasswordForMac();
				}

				return IsSignIn;
			}
            catch (Microsoft.Identity.Client.MsalServiceException)
            {
				return false;
            }
            catch (Microsoft.Identity.Client.MsalClientException)
            {
				return false;
            }
		}

		/// <summary>
		/// Removing before adding keeps a handler from being registered twice, so repeated Add
		/// calls still give one call per change.
		/// </summary>
		public void AddSignInChangedNotification(Action<bool> notifyAction)
		{
			NotifySignInChanged -= notifyAction;
			NotifySignInChanged += notifyAction;
		}

		public void RemoveSignInChangedNotification(Action<bool> notifyAction)
		{
			NotifySignInChanged -= notifyAction;
		}

		public void AddSubscriptionPlanChangedNotification(Func<JObject, Task> notifyAction)
		{
			NotifySubscriptionPlanChanged -= notifyAction;
			NotifySubscriptionPlanChanged += notifyAction;
		}

		public void RemoveSubscriptionPlanChangedNotification(Func<JObject, Task> notifyAction)
		{
			NotifySubscriptionPlanChanged -= notifyAction;
		}

		/// <summary>
		/// Handlers are called with false, because they run only on sign-out.
		/// </summary>
		public void AddSignOutNotification(Action<bool> notifyAction)
		{
			NotifySignOut -= notifyAction;
			NotifySignOut += notifyAction;
		}

		public void AddSignInNotification(Action notifyAction)
		{
			NotifySignIn -= notifyAction;
			NotifySignIn += notifyAction;
		}
		public void RemoveSignInNotification(Action notifyAction)
		{
			NotifySignIn -= notifyAction;
		}
	}
}
