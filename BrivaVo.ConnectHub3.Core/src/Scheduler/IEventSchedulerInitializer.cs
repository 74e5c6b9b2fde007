/*
 * Supplies the event scheduler with the printer commander, DLL manager, account manager, SQLite
 * accessor and device-to-cloud invoker it uses to run scheduled work.
 */
using System;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;

namespace BrivaVo.ConnectHub3.Core.Scheduler
{
    public interface IEventSchedulerInitializer
    {
        PrinterCommander GetPrinterCommanderInstance();
        DLLManager GetDllManagerInstance();
        IAccountManager GetAccountManagerInterface();
        Func<JObject, Task<JObject>> GetD2CInvokeFunction();
        SQLiteAccessor GetSQLiteAccessorInstance();
    }
}
