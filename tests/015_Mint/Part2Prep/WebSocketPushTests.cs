using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Mint.WebSocket;
using Xunit;

namespace Mint.Tests.Mint
{
    public class WebSocketPushTests
    {
        [Fact]
        public void BroadcastReachesAConnectedClient()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var server = new StateChangedWebSocketServerFleck("ws://0.0.0.0:" + port + "/DEMO1/v0/StateChanged"))
            using (var client = new ClientWebSocket())
            {
                server.StartWithParams();
                client.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/DEMO1/v0/StateChanged"), CancellationToken.None).Wait(10000);
                SpinWait.SpinUntil(() => server.HasActiveListeners, 10000);

                server.Broadcast("{\"Id\":201}");

                var buffer = new byte[100];
                var received = client.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(10000).Token).Result;
                Assert.Equal("{\"Id\":201}", Encoding.UTF8.GetString(buffer, 0, received.Count));
                server.Stop();
                Assert.True(SpinWait.SpinUntil(() => !server.HasActiveListeners, 10000));
            }
        }
    }
}
