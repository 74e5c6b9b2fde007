/*
 * The WPF app's service container, as the MAUI app's DIContainer: one service provider built on
 * first use hands out the core services through typed accessors (singletons; CloudUploader is new
 * on each call). The initializers are the MAUI app's own source files compiled into this project
 * as well (see the csproj), except the user preferences one, which is WPF's. A per-machine provider
 * gives CloudUploaderInstance(machineid) an uploader whose D2C client has the per-model address.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Communications;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Dlls.Cloud;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Core.UserPreferences;
using BrivaVo.ConnectHub3.Maui.Models.Initializer;
using BrivaVo.ConnectHub3.WPF.Models.Initializer;
using BrivaVo.ConnectHub.WPF.Models.Initializer;

namespace BrivaVo.ConnectHub.WPF.Models
{
    public static class DIContainer
    {
        private static readonly IServiceProvider Services = ConfigureServices();
        private static readonly ConcurrentDictionary<string, IServiceProvider> ModelServices = new();

        private static IServiceProvider ConfigureServices()
        {
            var services = new ServiceCollection();
            services.AddSingleton<IAccountManager, AzureAccountManager>();
            services.AddSingleton<IAccountManagerInitializer, AccountManagerInitializer>();
            services.AddSingleton<EventScheduler>();
            services.AddSingleton<IEventSchedulerInitializer, EventSchedulerInitializer>();
            services.AddSingleton<IUserPreferencesInitializer, UserPreferencesInitializer>();
            services.AddSingleton<Communication>();
            services.AddSingleton<ICommunicationInitializer, CommunicationInitializer>();
            services.AddSingleton<DLLManager>();
            services.AddSingleton<IDLLManagerInitializer, DLLManagerInitializer>();
            services.AddSingleton<IoTHubDevices>();
            services.AddSingleton<IIoTHubDevicesInitializer, IoTHubDevicesInitializer>();
            services.AddSingleton<SQLiteAccessor>();
            // The commander and the IoT hub devices get the same accessor object.
            services.AddSingleton<ILocalResourceAccessor>(sp => sp.GetRequiredService<SQLiteAccessor>());
            services.AddSingleton<ISQLiteAccessorInitializer, SQLiteAccessorInitializer>();
            services.AddSingleton<PrinterCommander>();
            services.AddSingleton<IPrinterCommanderInitializer, PrinterCommanderInitializer>();
            services.AddTransient<CloudUploader>();
            AddHttpClients(services, Environment.GetEnvironmentVariable("BRIVAVO_D2C_URL") ?? "https://device-upload.example/api/");
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// The four named clients the cloud calls use; only the D2C address differs between the
        /// shared and the per-machine provider. Each literal can be replaced from the environment.
        /// </summary>
        private static void AddHttpClients(IServiceCollection services, string d2c)
        {
            services.AddHttpClient("D2C", c => c.BaseAddress = new Uri(d2c));
            services.AddHttpClient("Notification", c => c.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_NOTIFICATION_URL") ?? "https://alerts.example/api/"));
            services.AddHttpClient("CheckConnection", c => c.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204"));
            services.AddHttpClient("D2AAD", c => c.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_D2AAD_URL") ?? "https://directory-auth.example/api/"));
        }

        private static T Get<T>(IServiceProvider provider) where T : class
        {
            return provider.GetRequiredService<T>();
        }

        public static PrinterCommander PrinterCommanderInstance() => Get<PrinterCommander>(Services);

        public static SQLiteAccessor SQLiteAccessorInstance() => Get<SQLiteAccessor>(Services);

        public static DLLManager DLLManagerInstance() => Get<DLLManager>(Services);

        /// <summary>
        /// Not used by the app itself: the shared PrinterCommanderInitializer asks for it.
        /// </summary>
        public static Communication CommunicationInstance() => Get<Communication>(Services);

        public static EventScheduler EventSchedulerInstance() => Get<EventScheduler>(Services);

        public static IAccountManager AccountManagerInstance() => Get<IAccountManager>(Services);

        public static CloudUploader CloudUploaderInstance() => Get<CloudUploader>(Services);

        public static IoTHubDevices IoTHubDevicesInstance() => Get<IoTHubDevices>(Services);

        /// <summary>
        /// An uploader for one machine, from that machine's provider (built on first use and kept).
        /// </summary>
        public static CloudUploader CloudUploaderInstance(string machineid)
        {
            var provider = ModelServices.GetOrAdd(machineid, _ =>
            {
                var models = new ServiceCollection();
                models.AddSingleton<IModelCloudUploaderInitializer, ModelCloudUploaderInitializer>();
                models.AddTransient<CloudUploader>();
                AddHttpClients(models, Environment.GetEnvironmentVariable("BRIVAVO_MODEL_D2C_URL") ?? "https://model-upload.example/api/");
                return models.BuildServiceProvider();
            });
            return Get<CloudUploader>(provider);
        }
    }
}
