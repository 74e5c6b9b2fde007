/*
 * Gives the per-model cloud uploader the container's shared account manager.
 */
using BrivaVo.ConnectHub3.Core.Cloud;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
	public class ModelCloudUploaderInitializer : IModelCloudUploaderInitializer
	{
		public IAccountManager GetAccountManagerInstance()
		{
			return DIContainer.AccountManagerInstance();
		}
	}
}
