using System;
using Xunit;

namespace Mint.Tests.Mint.Server
{
    /// <summary>
    /// The Mint server started once per test run as the console start does it, with the Demo
    /// configuration shipped beside the program (copied to the test output folder), on loopback.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            HeadlessStart.PrepareProcess();
            Assert.True(MintServer.Default.MainAsNewTask().Wait(TimeSpan.FromSeconds(60)));
        }

        internal static MintServer Server => MintServer.Default;

        /// <summary>
        /// The REST root on 127.0.0.1 at the port the server took (8000, or the next free block).
        /// </summary>
        public string Url(string service)
        {
            var port = new Uri(Server.ExternalInterfaces.PublicApiRestUrl).Port;
            return "http://127.0.0.1:" + port + "/" + Server.GeneralConfiguration.SerialNumber + "/v0/" + service;
        }

        public void Dispose()
        {
            Server.StopAll(true);
            Server.Dispose();
        }
    }

    [CollectionDefinition(Name)]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
        public const string Name = "Mint server";
    }
}
