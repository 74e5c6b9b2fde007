/*
 * The start-up job's subscription stage (EventScheduler.SplashProcess, on a scheduler of its own,
 * offline, with its own store and account): a cloud reply whose plan is not JSON gives an empty
 * plan and start-up goes on to the printer stage, where this test stops it.
 */
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Core.UserPreferences;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class SchedulerStartTests
    {
        /// <summary>
        /// Own throws Stop once start-up asks for the printer commander or DLL manager, so the test
        /// can end there.
        /// </summary>
        private class Stop : Exception { }

        /// <summary>
        /// One object serves as every initializer, so the scheduler, the store and the account all
        /// use the same temporary folder.
        /// </summary>
        private class Own(string folder) : IEventSchedulerInitializer, ISQLiteAccessorInitializer, IAccountManagerInitializer, IUserPreferencesInitializer
        {
            private IAccountManager? account;
            /// <summary>
            /// The account manager is created once and then kept, so the test later reads the plan
            /// from the same instance start-up used.
            /// </summary>
            public IAccountManager GetAccountManagerInterface() => account ??= new AzureAccountManager(this);
            public PrinterCommander GetPrinterCommanderInstance() => throw new Stop();
            public DLLManager GetDllManagerInstance() => throw new Stop();
            /// <summary>
            /// Every D2C call gets result true with HTML content, which is the plan reply that is
            /// not JSON.
            /// </summary>
            public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => _ => Task.FromResult(new JObject { ["result"] = true, ["content"] = "<html>busy</html>" });
            public SQLiteAccessor GetSQLiteAccessorInstance() => new SQLiteAccessor(this);
            public ILocalResourceAccessor GetLocalResourceAccessorInstance() => new SQLiteAccessor(this);
            public string GetDBFileName() => "SQLiteData.db";
            public string GetFolderPath() => folder;
            /// <summary>
            /// Preferences always return the default and keep nothing.
            /// </summary>
            public string GetPreferences(string key, string defaultValue) => defaultValue;
            public void SetPreferences(string key, string value) { }
        }

        [Fact]
        public async Task A_plan_reply_that_is_not_JSON_does_not_stop_start_up()
        {
            await AppHost.Start();
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var own = new Own(folder);
            var scheduler = new EventScheduler(own, own);

            await Assert.ThrowsAsync<Stop>(() => scheduler.SplashProcess(false));
            // The stage stays at INIT_PRINTER_COMMANDER, which shows that the subscription stage
            // finished before Stop was thrown.
            Assert.Equal(EventScheduler.SplashProcessStage.INIT_PRINTER_COMMANDER, scheduler.SplashStage);
            // The HTML reply left the account with an empty subscription plan.
            Assert.Empty(own.GetAccountManagerInterface().SubscriptionPlan);
            Directory.Delete(folder, true);
        }
    }
}
