/*
 * Builds the app's one shared service provider on first use of the class and hands out its
 * services through typed accessor methods. The core services and their initializers are registered
 * as singletons, so each accessor returns the same object every time, while CloudUploader is
 * transient and comes back new on each call. Named HTTP clients give the cloud calls their base
 * addresses. A second, per-machine provider is built lazily for each machine ID and cached in
 * ModelServices. It is used only to create CloudUploader instances whose D2C client points at a
 * different base address.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Communications;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Dlls.Cloud;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub3.Maui.Models.Initializer;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Core.UserPreferences;
using BrivaVo.ConnectHub3.WPF.Models.Initializer;

namespace BrivaVo.ConnectHub3.Maui.Models
{
    public class DIContainer
    {
        /// <summary>
        /// Built once by the static initializer when the class is first touched; no registrations
        /// can be added afterwards.
        /// </summary>
        public static IServiceProvider Services { get; } = ConfigureServices();
        /// <summary>
        /// Keyed by machine ID and filled only by the CloudUploaderInstance overload that takes a
        /// machine ID.
        /// </summary>
        public static ConcurrentDictionary<string, IServiceProvider> ModelServices { get; } = [];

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
            // This is a second registration of the same class, so resolving SQLiteAccessor and
            // resolving ILocalResourceAccessor give two separate objects.
            services.AddSingleton<BrivaVo.Common.Interface.ILocalResourceAccessor, SQLiteAccessor>();
            services.AddSingleton<ISQLiteAccessorInitializer, SQLiteAccessorInitializer>();

            services.AddSingleton<PrinterCommander>();
            services.AddSingleton<IPrinterCommanderInitializer, PrinterCommanderInitializer>();

            // Transient, so CloudUploaderInstance returns a new uploader each time.
            services.AddTransient<CloudUploader>();

            // Clients are created by name through IHttpClientFactory. Asking for a name not
            // registered here gives a client with no base address.
            services.AddHttpClient("D2C", httpclient => {
                httpclient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_D2C_URL") ?? "https://device-upload.example/api/");
            });
            services.AddHttpClient("Notification", httpclient =>
            {
                httpclient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_NOTIFICATION_URL") ?? "https://alerts.example/api/");
            });
            services.AddHttpClient("CheckConnection", httpClient =>
            {
                httpClient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204");
            });
            services.AddHttpClient("D2AAD", httpclient =>
            {
                httpclient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_D2AAD_URL") ?? "https://directory-auth.example/api/");
            });

            return services.BuildServiceProvider();
        }

        public static PrinterCommander PrinterCommanderInstance()
        {
            // The accessors resolve from Services and throw NotImplementedException if the type
            // resolves to nothing.
            return Services.GetService(typeof(PrinterCommander)) as PrinterCommander ?? throw new NotImplementedException();
        }

        public static SQLiteAccessor SQLiteAccessorInstance()
        {
            return Services.GetService(typeof(SQLiteAccessor)) as SQLiteAccessor ?? throw new NotImplementedException();
        }

        public static DLLManager DLLManagerInstance()
        {
            return Services.GetService(typeof(DLLManager)) as DLLManager ?? throw new NotImplementedException();
        }

        public static Communication CommunicationInstance()
        {
            return Services.GetService(typeof(Communication)) as Communication ?? throw new NotImplementedException();
        }

        public static EventScheduler EventSchedulerInstance()
        {
            return Services.GetService(typeof(EventScheduler)) as EventScheduler ?? throw new NotImplementedException();
        }

        public static IAccountManager AccountManagerInstance()
        {
            return Services.GetService(typeof(IAccountManager)) as IAccountManager ?? throw new NotImplementedException();
        }

        public static CloudUploader CloudUploaderInstance()
        {
            return Services.GetService(typeof(CloudUploader)) as CloudUploader ?? throw new NotImplementedException();
        }

        public static IoTHubDevices IoTHubDevicesInstance()
        {
            return Services.GetService(typeof(IoTHubDevices)) as IoTHubDevices ?? throw new NotImplementedException();
        }

        #region ModelService

        public static CloudUploader CloudUploaderInstance(string machineid)
        {
            // Later calls for the same machine reuse its cached provider, so only the first call
            // builds one. The uploader is still new on each call because it is transient.
            if (ModelServices.ContainsKey(machineid))
            {
                return ModelServices[machineid].GetService(typeof(CloudUploader)) as CloudUploader ?? throw new NotImplementedException();
            }

            // The per-machine provider is its own container with no core singletons: it holds only
            // the model initializer, CloudUploader and the four named clients.
            var models = new ServiceCollection();

            models.AddSingleton<IModelCloudUploaderInitializer, ModelCloudUploaderInitializer>();
            models.AddTransient<CloudUploader>();

            // Only the D2C base address differs from the shared provider; the other three clients
            // match it.
            models.AddHttpClient("D2C", httpclient => {
                httpclient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_MODEL_D2C_URL") ?? "https://model-upload.example/api/");
            });
            models.AddHttpClient("Notification", httpclient =>
            {
                httpclient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_NOTIFICATION_URL") ?? "https://alerts.example/api/");
            });
            models.AddHttpClient("CheckConnection", httpClient =>
            {
                httpClient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_CHECKCONNECTION_URL") ?? "https://clients3.google.com/generate_204");
            });
            models.AddHttpClient("D2AAD", httpclient =>
            {
                httpclient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRIVAVO_D2AAD_URL") ?? "https://directory-auth.example/api/");
            });

            var sp = models.BuildServiceProvider();
            // If another thread stored a provider for this ID first, TryAdd keeps that one, and
            // the uploader returned here comes from a provider that is not cached.
            ModelServices.TryAdd(machineid, sp);
            return sp.GetService(typeof(CloudUploader)) as CloudUploader ?? throw new NotImplementedException();
        }

        #endregion
    }
}
