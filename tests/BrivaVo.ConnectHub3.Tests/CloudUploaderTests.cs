/*
 * The HTTP side of the cloud calls: CloudUploader, built by a container shaped like the app's
 * per-machine one, carries the core's requests to the cloud stand-in and back (the plan, a
 * revocation and the status it leaves), and gives the failure reply when no server answers.
 */
using System.Net;
using System.Net.Sockets;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Dlls.Cloud;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class CloudUploaderTests
    {
        private class SignedOut : IModelCloudUploaderInitializer
        {
            public IAccountManager GetAccountManagerInstance() => null;
        }

        private static CloudUploader Uploader(string baseAddress)
        {
            var services = new ServiceCollection();
            services.AddSingleton<IModelCloudUploaderInitializer, SignedOut>();
            services.AddTransient<CloudUploader>();
            services.AddHttpClient("D2C", client => client.BaseAddress = new Uri(baseAddress));
            return services.BuildServiceProvider().GetRequiredService<CloudUploader>();
        }

        [Fact]
        public async Task Requests_round_trip_to_the_cloud_stand_in()
        {
            await using var app = BrivaVo.Stubs.CloudService.Create(["--urls", "http://127.0.0.1:0"]);
            await app.StartAsync();
            var uploader = Uploader(app.Urls.First() + "/");

            var plan = await UserInfo.CheckSubscription(uploader.D2CInvoke);
            Assert.Contains("versaworks-backup", plan["products"]!.ToObject<string[]>()!);

            Assert.Equal(0, await MachineInfo.CheckMachineStatus("DEMO0001", uploader.D2CInvoke));
            Assert.True(await MachineInfo.RevokeCompanyID("DEMO0001", uploader.D2CInvoke));
            Assert.Equal(1, await MachineInfo.CheckMachineStatus("DEMO0001", uploader.D2CInvoke));
            Assert.False(await MachineInfo.RevokeCompanyID("DEMO0001", uploader.D2CInvoke));
        }

        [Fact]
        public async Task A_server_that_is_not_running_gives_the_failure_reply()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var uploader = Uploader($"http://127.0.0.1:{port}/");

            var reply = await uploader.D2CInvoke(new JObject { ["endpoint"] = "me/subscription/product", ["method"] = "Get", ["param"] = new JObject() });
            Assert.False(reply["result"]!.Value<bool>());
            Assert.Empty(await UserInfo.CheckSubscription(uploader.D2CInvoke));
            Assert.Equal(-1, await MachineInfo.CheckMachineStatus("DEMO0001", uploader.D2CInvoke));
        }
    }
}
