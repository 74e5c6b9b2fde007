/*
 * The IoT Hub device job: InitializeIoTHub registers this PC in the hub under its stored MAC
 * address, reports its twin and attaches the direct methods; FinalizeIoTHub removes it again.
 */
using System.Collections.Specialized;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using Microsoft.Azure.Devices;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class IoTHubDevicesTests
    {
        private class Folder(string path) : ISQLiteAccessorInitializer, IAccountManagerInitializer
        {
            public string GetDBFileName() => "SQLiteData.db";
            public string GetFolderPath() => path;
            public ILocalResourceAccessor GetLocalResourceAccessorInstance() => new SQLiteAccessor(this);
        }

        private class NoPrinters(IAccountManager account) : IIoTHubDevicesInitializer
        {
            public void SetPrinterListChangedNotificationHandler(NotifyCollectionChangedEventHandler handler) { }
            public Func<JObject, Action<bool, JObject>, bool> GetPrinterModelRequestFunction(string machineid) => null;
            public PrinterParameter GetPrinterParameter(string machineid) => null;
            public PrinterModel GetPrinterModel(string machineid) => null;
            public DLLManager GetDLLManagerInstance() => null;
            public IAccountManager GetAccountManagerInstance() => account;
            public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => _ => Task.FromResult(new JObject());
        }

        [Fact]
        public async Task The_PC_is_registered_reported_and_removed()
        {
            await using var cloud = BrivaVo.Stubs.CloudService.Create(["--urls", "http://127.0.0.1:0"]);
            await cloud.StartAsync();
            var services = new ServiceCollection();
            services.AddHttpClient("CheckConnection", client => client.BaseAddress = new Uri(cloud.Urls.First() + "/generate_204"));
            var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

            var folder = new Folder(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            var accessor = folder.GetLocalResourceAccessorInstance();
            var mac = new ResourceList();
            mac.Data.Add(new ResourceList.Resource { Title = "MacAddress", DataType = "TEXT", Data = "TESTPC000001" });
            Assert.True(await accessor.Initialize("VWSettingTable", mac, new ResourceList()));
            Assert.True(await accessor.CreateData("VWSettingTable", mac));

            var account = new AzureAccountManager(folder);
            var hub = new IoTHubDevices(account, new NoPrinters(account), factory, accessor);
            hub.InitializeIoTHub();

            for (int i = 0; i < 100 && InMemoryHub.ReportedProperties("TESTPC000001")["pcname"] is null; i++)
                await Task.Delay(100);
            Assert.True(InMemoryHub.Devices.ContainsKey("TESTPC000001"));
            var twin = InMemoryHub.ReportedProperties("TESTPC000001");
            Assert.Equal(Environment.MachineName, (string)twin["pcname"]!);
            Assert.Empty((JArray)twin["machineid"]!);

            for (int i = 0; i < 50 && (await InMemoryHub.InvokeMethodAsync("TESTPC000001", "GetStatuses", "{}")).Status == 404; i++)
                await Task.Delay(100);
            var reply = await InMemoryHub.InvokeMethodAsync("TESTPC000001", "GetStatuses", "{\"machineid\":\"NONE_1\"}");
            Assert.Equal(-2, (int)JObject.Parse(reply.ResultAsJson)["result"]!);

            await hub.FinalizeIoTHub();
            Assert.False(InMemoryHub.Devices.ContainsKey("TESTPC000001"));
        }
    }
}
