/*
 * Serves the event scheduler the shared printer, plug-in, account, cloud and database services by
 * returning the instances DIContainer holds, so the scheduler never creates them itself.
 */
using Newtonsoft.Json.Linq;

using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub3.Core.Scheduler;

using BrivaVo.ConnectHub3.Maui.Models;

namespace BrivaVo.ConnectHub3.WPF.Models.Initializer;
public class EventSchedulerInitializer : IEventSchedulerInitializer
{
    public PrinterCommander GetPrinterCommanderInstance() => DIContainer.PrinterCommanderInstance();

    public DLLManager GetDllManagerInstance() => DIContainer.DLLManagerInstance();

    public IAccountManager GetAccountManagerInterface() => DIContainer.AccountManagerInstance();

    /// <summary>
    /// Returns only the uploader's D2CInvoke method as a delegate, so callers can send a JSON
    /// object and await the JSON reply but cannot reach the rest of the uploader.
    /// </summary>
    public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => DIContainer.CloudUploaderInstance().D2CInvoke;

    public SQLiteAccessor GetSQLiteAccessorInstance() => DIContainer.SQLiteAccessorInstance();
}
