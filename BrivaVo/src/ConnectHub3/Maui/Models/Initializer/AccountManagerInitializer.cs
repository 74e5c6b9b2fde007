/*
 * Gives the account manager its local resource accessor by returning the shared SQLiteAccessor
 * singleton from DIContainer.
 */
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.Common.Interface;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
    public class AccountManagerInitializer : IAccountManagerInitializer
    {
        /// <summary>
        /// retrieve the single instance of SQLiteAccessor class from DIContainer
        /// </summary>
        /// <returns>the single instance of SQLiteAccessor class</returns>
        public ILocalResourceAccessor GetLocalResourceAccessorInstance()
        {
            // This is the concrete SQLiteAccessor registration, not the one registered as
            // ILocalResourceAccessor.
            return DIContainer.SQLiteAccessorInstance();
        }
    }
}
