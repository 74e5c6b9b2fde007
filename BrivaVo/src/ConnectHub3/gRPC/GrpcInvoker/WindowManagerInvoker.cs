/*
 * Single-instance helper. The first instance calls StartServer, which hosts the WindowManager gRPC
 * service on 127.0.0.1 (HTTP/2 without TLS); a later launch calls OpenRequest, which calls Open on
 * that server, and the server runs the action given by SetOpenWindowAction (shows the window).
 * The port is DefaultPort unless the environment variable BRIVAVO_WINDOWMANAGER_PORT names another.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrivaVo.ConnectHub3.gRPC.GrpcInvoker
{
    public class WindowManagerInvoker
    {
        public const int DefaultPort = 50917;
        public const string PortVariable = "BRIVAVO_WINDOWMANAGER_PORT";

        private static readonly WindowManagerInvoker instance = new WindowManagerInvoker();
        private WebApplication? server;
        private Action? openWindowAction;

        public static WindowManagerInvoker Instance() => instance;

        private static int Port => int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var port) ? port : DefaultPort;

        public void SetOpenWindowAction(Action action) => openWindowAction = action;

        /// <summary>Starts the loopback server (first instance); returns once it is listening.</summary>
        public void StartServer()
        {
            if (server != null) return;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, Port, l => l.Protocols = HttpProtocols.Http2));
            builder.Services.AddGrpc();
            builder.Services.AddSingleton(new WindowManagerService(this));
            var app = builder.Build();
            app.MapGrpcService<WindowManagerService>();
            app.StartAsync().GetAwaiter().GetResult();
            server = app;
        }

        /// <summary>Asks the running instance to show its window; does nothing when no instance answers.</summary>
        public void OpenRequest()
        {
            using var channel = GrpcChannel.ForAddress($"http://127.0.0.1:{Port}");
            try { new WindowManager.WindowManagerClient(channel).Open(new OpenWindowRequest(), deadline: DateTime.UtcNow.AddSeconds(10)); }
            catch (RpcException) { }
        }

        public async Task ShutdownServer()
        {
            if (server == null) return;
            await server.StopAsync();
            await server.DisposeAsync();
            server = null;
        }

        private class WindowManagerService : WindowManager.WindowManagerBase
        {
            private readonly WindowManagerInvoker owner;
            public WindowManagerService(WindowManagerInvoker owner) => this.owner = owner;

            public override Task<OpenWindowReply> Open(OpenWindowRequest request, ServerCallContext context)
            {
                owner.openWindowAction?.Invoke();
                return Task.FromResult(new OpenWindowReply());
            }
        }
    }
}
