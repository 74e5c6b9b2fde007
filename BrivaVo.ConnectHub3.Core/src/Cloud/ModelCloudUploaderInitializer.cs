/*
 * Two factory contracts: one supplies a local resource accessor, the other supplies an account
 * manager.
 */
namespace BrivaVo.ConnectHub3.Core.Cloud
{
    public interface IAccountManagerInitializer
    {
        BrivaVo.Common.Interface.ILocalResourceAccessor GetLocalResourceAccessorInstance();
    }

    public interface IModelCloudUploaderInitializer
    {
        IAccountManager GetAccountManagerInstance();
    }
}
