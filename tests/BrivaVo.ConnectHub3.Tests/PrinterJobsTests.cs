/*
 * The printer jobs, run through the app's own DIContainer against the printer stand-in on
 * 127.0.0.1 and the plug-in stand-ins the cloud stand-in serves: registration (model built from
 * the downloaded plug-in, row stored, connect setting checked with the cloud) with status and
 * readings arriving through the senders, unregistration, the write-back of nickname and address,
 * each sender, the UDP receiver, the IoT Hub device (this PC registered and reported, its direct
 * methods, removed at the end) and a module call through DLLManager.SubModuleInvoke. The search by
 * address and the certificate list are run from the MAUI views (MauiMainScreensTests).
 */
using System.Net;
using System.Text;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Communications;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.CommonUtility;
using Microsoft.Azure.Devices;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrivaVo.ConnectHub3.Tests.Steps;

namespace BrivaVo.ConnectHub3.Tests
{
    public class PrinterJobsTests
    {
        [Fact]
        public async Task A_registered_printer_is_built_from_its_plug_in_stored_connected_and_read_until_unregistered()
        {
            var model = await Register();
            string id = model.MachineID;
            var d2c = DIContainer.CloudUploaderInstance().D2CInvoke;
            try
            {
                string dlls = DIContainer.Services.GetRequiredService<IPrinterCommanderInitializer>().DllFolderPath();
                // The model's type must come from DEMO.dll in the plug-in folder the commander
                // initializer reports, which shows the model was built from the downloaded
                // plug-in.
                Assert.Equal(Path.Combine(dlls, "DEMO.dll"), model.GetType().Assembly.Location);
                Assert.Equal("127.0.0.1", await Stored(id, "IPAddress"));
                Assert.Equal(AppHost.Printer.Certificate.GetCertHashString(), await Stored(id, "TLSCertHash"));
                Assert.Equal(PrinterConnectSettingsEnum.Connect, model.ConnectionSettings);
                // CheckMachineStatus answers 0 here, while the printer is registered, and 1 after
                // unregistration at the end of this test; the same delegate is used for both
                // calls.
                Assert.Equal(0, await MachineInfo.CheckMachineStatus(id, d2c));
                // The ConnectionSetting column reaches "1" only some time after registration, so
                // it is polled with Until rather than read once.
                await Until(async () => await Stored(id, "ConnectionSetting") == "1");

                // Byte order (TLS), display status and values (remote GET over TLS), host name (SNMP).
                await Until(() => model.DisplayStatus == PrinterDisplayStatusEnum.Standby && Value(model, "VER") == "1.20.3"
                    && Value(model, "HOSTNAME") == "demo-0001" && model.ConnectionStatus == PrinterConnectStatusEnum.Ready);
            }
            finally
            {
                await Commander.UnRegisterPrinter(id);
            }
            // After unregistration the id is gone from PrinterList, its row is gone, and the cloud
            // reports status 1 for it.
            Assert.False(Commander.PrinterList.ContainsKey(id));
            Assert.Null(await Stored(id, "Machineid"));
            Assert.Equal(1, await MachineInfo.CheckMachineStatus(id, d2c));
        }

        [Fact]
        public async Task A_changed_nickname_or_address_is_written_to_the_table()
        {
            var model = await Register();
            try
            {
                // Setting Nickname is the only step; no save is called, so the polling below
                // checks that the model writes the change to its row by itself.
                model.Nickname = "Front desk";
                await Until(async () => await Stored(model.MachineID, "Nickname") == "Front desk");
                // SetPort returns true when it takes the new address, and the row's IPAddress then
                // follows it.
                Assert.True(model.SetPort(IPAddress.Parse("127.0.0.2")));
                await Until(async () => await Stored(model.MachineID, "IPAddress") == "127.0.0.2");
            }
            finally
            {
                await Commander.UnRegisterPrinter(model.MachineID);
            }
        }

        [Fact]
        public async Task A_failed_registration_leaves_no_row_so_a_retry_succeeds()
        {
            await AppHost.Start();
            await Commander.Initialize();
            // A fresh id means that a row found under it could only come from the failed attempt.
            string id = NewId();
            try
            {
                // The DEMO plug-in serves versions 1 and later; there is no ALL.dll to fall back on.
                Assert.False(await Commander.RegisterPrinter(id, "0.9", IPAddress.Loopback, "DEMO.dll"));
                // The same id is registered again at once, so this checks that the refused version
                // wrote nothing under it.
                Assert.Null(await Stored(id, "Machineid"));
                Assert.True(await Commander.RegisterPrinter(id, "1.20.3", IPAddress.Loopback, "DEMO.dll"));
            }
            finally
            {
                // Unregistering in finally also removes the retry's registration if an assertion
                // after it fails.
                await Commander.UnRegisterPrinter(id);
            }
        }

        [Fact]
        public async Task Each_sender_gets_the_printers_answer()
        {
            await AppHost.Start();
            var printer = AppHost.Printer;
            // Every reply lands in this list, and each check reads the newest one with
            // replies[^1].
            var replies = new List<SocketCommand>();
            Action<string, SocketCommand> take = (_, reply) => replies.Add(reply);
            Func<string, IPAddress> at = _ => IPAddress.Loopback;
            // The current LANGUAGE is saved so the SET below can be undone after each of the plain
            // and TLS passes.
            string language = printer.Get("LANGUAGE");

            // UI command GET_VALUE (0x01), plain and TLS.
            foreach (ISender ui in new ISender[] { new UICommandSender(take, at), new UICommandTLSSender(take, at, () => []) })
            {
                // A UI frame is one command byte followed by the UTF-8 name; the reply carries the
                // command with its high bit set (0x01 | 0x80 = 0x81), followed by name=value.
                Assert.Equal(SendResult.NO_ERROR, await ui.Send("P", new SocketCommand { data = (byte[])[0x01, .. "MODEL"u8] }));
                Assert.Equal([0x81, .. "MODEL=DEMO"u8], (byte[])replies[^1].data);
            }

            // Remote command GET_VALUE (0x0100), SET_VALUE (0x0101) and a GET the printer refuses, plain and TLS.
            foreach (ISender remote in new ISender[] { new RemoteCommandSender(take, at), new RemoteCommandTLSSender(take, at, () => []) })
            {
                // Sends one remote command as a JObject of cmd, type and argument bytes, then
                // returns the JObject that the sender handed to take.
                async Task<JObject> Send(ushort cmd, string type, string argument)
                {
                    await remote.Send("P", new SocketCommand { data = new JObject { ["cmd"] = cmd, ["type"] = type, ["argument"] = Encoding.UTF8.GetBytes(argument) } });
                    return (JObject)replies[^1].data;
                }
                // Text decodes the argument only when result is true and gives null otherwise, so
                // a refused command reads as null.
                string Text(JObject reply) => (bool)reply["result"] ? Encoding.UTF8.GetString(reply["argument"].ToObject<byte[]>()) : null;

                Assert.Equal("VER=1.20.3", Text(await Send(0x0100, "GET", "VER")));
                try
                {
                    Assert.Equal("LANGUAGE=fr", Text(await Send(0x0101, "SET", "LANGUAGE=fr")));
                    Assert.Equal("fr", printer.Get("LANGUAGE"));
                }
                finally
                {
                    printer.Set("LANGUAGE", language);
                }
                // result is read directly here, because Text gives null both for a refusal and for
                // nothing else worth checking.
                Assert.False((bool)(await Send(5, "GET", ""))["result"]);
            }

            // SNMP GET of sysName: the value alone.
            Assert.Equal(SendResult.NO_ERROR, await new SNMPSender(take, at).Send("P", new SocketCommand { data = new JObject { ["mib"] = "1.3.6.1.2.1.1.5.0" } }));
            // The SNMP reply's data is a plain string that holds only the value, without a name=
            // prefix.
            Assert.Equal("demo-0001", (string)replies[^1].data);
        }

        [Fact]
        public async Task A_datagram_the_printer_pushes_reaches_the_model_registered_at_its_address()
        {
            var elsewhere = await Register("127.0.0.2");
            var model = await Register();
            string language = AppHost.Printer.Get("LANGUAGE");
            try
            {
                AppHost.Printer.Set("LANGUAGE", "de");
                AppHost.Printer.Push(IPAddress.Loopback);
                await Until(() => Value(model, "LANGUAGE") == "de");
                // A null value shows that the model at the other address received nothing for
                // LANGUAGE.
                Assert.Null(Value(elsewhere, "LANGUAGE"));
            }
            finally
            {
                // The printer's language is restored and both models are unregistered, even if the
                // wait above times out.
                AppHost.Printer.Set("LANGUAGE", language);
                await Commander.UnRegisterPrinter(elsewhere.MachineID);
                await Commander.UnRegisterPrinter(model.MachineID);
            }
        }

        [Fact]
        public async Task The_PC_is_registered_in_the_hub_its_direct_methods_answer_for_a_registered_printer_and_it_is_removed()
        {
            var model = await Register();
            // pc stays null until the loop below finds the hub device that knows this printer.
            string id = model.MachineID, pc = null;
            var printer = AppHost.Printer;
            var hub = DIContainer.IoTHubDevicesInstance();
            var account = DIContainer.AccountManagerInstance();
            // The subscription plan is saved because PutSubscription replaces it; the finally puts
            // it back.
            var plan = account.SubscriptionPlan;
            string language = printer.Get("LANGUAGE"), protect = printer.Get("SVMODE_PROTECT");
            // ??= fills in machineid only when the body has none, so the call that asks for
            // "NONE_1" keeps its own id.
            async Task<JObject> Call(string method, JObject body)
            {
                body["machineid"] ??= id;
                return JObject.Parse((await InMemoryHub.InvokeMethodAsync(pc, method, body.ToString())).ResultAsJson);
            }

            // InitializeIoTHub registers this PC as a device whose id is not known beforehand,
            // which is why the loop below searches for it.
            hub.InitializeIoTHub();
            try
            {
                await Until(() => Value(model, "SECURITY") == "1.00");
                // This PC's device is the one whose GetStatuses knows the printer.
                await Until(async () =>
                {
                    // Every device in the hub is asked about this id; the one that answers result
                    // 0 is taken as this PC, and empty result strings are skipped before parsing.
                    foreach (var device in InMemoryHub.Devices.Keys)
                        if ((await InMemoryHub.InvokeMethodAsync(device, "GetStatuses", new JObject { ["machineid"] = id }.ToString())).ResultAsJson is { Length: > 0 } json
                            && (int)JObject.Parse(json)["result"] == 0) pc = device;
                    return pc != null;
                });
                Assert.Equal(Environment.MachineName, (string)InMemoryHub.ReportedProperties(pc)["pcname"]);
                // An id with no registered printer gives result -2.
                Assert.Equal(-2, (int)(await Call("GetStatuses", new JObject { ["machineid"] = "NONE_1" }))["result"]);

                // setting is a comma-separated list of names, and the reply's values object is
                // keyed by each name.
                var settings = await Call("GetSettings", new JObject { ["setting"] = "VER,SECURITY" });
                Assert.Equal(0, (int)settings["result"]);
                Assert.Equal("1.20.3", (string)settings["values"]["VER"]);
                var statuses = await Call("GetStatuses", new JObject { ["parameter"] = "VER" });
                // GetStatuses returns the display status and the connection setting as their enum
                // names, for example "Standby" and "Connect".
                Assert.Equal(("Standby", "Connect", "1.20.3"), ((string)statuses["displaystatus"], (string)statuses["connectionsettings"], (string)statuses["values"]["VER"]));

                Assert.Equal(0, (int)(await Call("PatchSettings", new JObject { ["settings"] = new JObject { ["LANGUAGE"] = "fr" } }))["result"]);
                Assert.Equal("fr", printer.Get("LANGUAGE"));
                Assert.Equal(0, (int)(await Call("SVModeProtect", new JObject { ["protect"] = true }))["result"]);
                Assert.Equal("1", printer.Get("SVMODE_PROTECT"));
                var remote = await Call("PostRemoteCommand", new JObject { ["cmd"] = 1, ["type"] = "GET" });
                // The remote command is answered with result 0, and the first byte of the response
                // argument is 1.
                Assert.Equal((0, 1), ((int)remote["result"], remote["response"]["argument"].ToObject<byte[]>()[0]));
                Assert.Equal("Standby", (string)(await Call("PostOperation", new JObject { ["operation"] = "Refresh" }))["response"]["displaystatus"]);

                Assert.Equal(0, (int)(await Call("PutNickname", new JObject { ["nickname"] = "Lab" }))["result"]);
                Assert.Equal("Lab", model.Nickname);
                Assert.Equal(0, (int)(await Call("UpdateConnectionSettings", new JObject { ["connectionsettings"] = "DisConnect" }))["result"]);
                Assert.Equal(PrinterConnectSettingsEnum.DisConnect, model.ConnectionSettings);
                var newPlan = new JObject { ["products"] = new JArray("versaworks-backup", "demo") };
                Assert.Equal(0, (int)(await Call("PutSubscription", new JObject { ["plan"] = newPlan }))["result"]);
                // The plan JObject must end up as the model's SUBSCRIPTION parameter; DeepEquals
                // compares its structure, not the object reference.
                Assert.True(JToken.DeepEquals(newPlan, (JToken)model.Parameter.GetParameter("SUBSCRIPTION")));

                // For these two uploads only the result code is checked.
                Assert.Equal(0, (int)(await Call("UploadLocalData", new JObject { ["parameter"] = "VER" }))["result"]);
                Assert.Equal(0, (int)(await Call("UploadSpotParameter", new JObject { ["parameter"] = "VER" }))["result"]);
            }
            finally
            {
                // FinalizeIoTHub runs before the printer is unregistered; the check after finally
                // then expects this PC's device to be removed from the hub.
                await hub.FinalizeIoTHub();
                account.SubscriptionPlan = plan;
                printer.Set("LANGUAGE", language);
                printer.Set("SVMODE_PROTECT", protect);
                await Commander.UnRegisterPrinter(id);
            }
            Assert.False(InMemoryHub.Devices.ContainsKey(pc));
        }

        [Fact]
        public async Task A_module_function_gets_the_requests_argument_and_an_empty_object_without_one()
        {
            await AppHost.Start();
            var dllManager = DIContainer.DLLManagerInstance();
            var cloud = DIContainer.CloudUploaderInstance();
            // UpdateDlls must succeed before CreateDefaultModuleControl is given the same file
            // name.
            Assert.True(await dllManager.UpdateDlls(["NotificationUtility.dll"]));
            // The module gets two constructor arguments, the cloud's D2C invoke delegate and the
            // SQLite accessor, and is cast to CommonUtilityControl.
            var module = (CommonUtilityControl)(await dllManager.CreateDefaultModuleControl("NotificationUtility.dll",
                [new Func<JObject, Task<JObject>>(cloud.D2CInvoke), DIContainer.SQLiteAccessorInstance()]))!;
            // Two notifications are sent in order before module.Initialize, so "second" is the
            // newest.
            Assert.True(await cloud.NotificationInvoke(new JObject { ["message"] = "first" }));
            Assert.True(await cloud.NotificationInvoke(new JObject { ["message"] = "second" }));
            await module.Initialize();

            // With no argument the function lists notifications; the list may hold older ones, so
            // only the last two are compared.
            var all = await dllManager.SubModuleInvoke(new JObject { ["dll"] = "NotificationUtility.dll", ["function"] = "Notifications" });
            Assert.True((bool)all["result"], all.ToString());
            Assert.Equal(["first", "second"], all["body"]!.Select(n => (string)n["message"]).TakeLast(2));

            // An argument of count 1 limits the answer to the single newest notification.
            var newest = await dllManager.SubModuleInvoke(new JObject { ["dll"] = "NotificationUtility.dll", ["function"] = "Notifications", ["argument"] = new JObject { ["count"] = 1 } });
            Assert.Equal("second", (string)Assert.Single((JArray)newest["body"]!)["message"]);
        }
    }
}
