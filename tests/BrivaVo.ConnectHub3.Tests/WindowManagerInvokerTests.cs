/*
 * Single-instance job: the instance that started the loopback server runs its open-window action
 * when OpenRequest (what a second launch calls) reaches it over gRPC on a test port.
 */
using System;
using BrivaVo.ConnectHub3.gRPC.GrpcInvoker;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class WindowManagerInvokerTests
    {
        [Fact]
        public async System.Threading.Tasks.Task OpenRequest_RunsTheRunningInstancesAction()
        {
            Environment.SetEnvironmentVariable(WindowManagerInvoker.PortVariable, "50981");
            var invoker = WindowManagerInvoker.Instance();
            var opened = 0;
            invoker.SetOpenWindowAction(() => opened++);
            invoker.OpenRequest();          // no server yet: nobody answers, nothing runs
            Assert.Equal(0, opened);

            invoker.StartServer();
            try
            {
                invoker.OpenRequest();
                invoker.OpenRequest();
                Assert.Equal(2, opened);
            }
            finally { await invoker.ShutdownServer(); }
        }
    }
}
