// Stands in for the EasyTcp4 library (not served by NuGet): starts a server listening on a port.

namespace EasyTcp4.ServerUtils
{
    public static class StartUtil
    {
        public static EasyTcpServer Start(this EasyTcpServer server, ushort port)
        {
            server.Listen(port);
            return server;
        }
    }
}
