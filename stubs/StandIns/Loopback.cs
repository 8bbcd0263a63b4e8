using System.Net;
using System.Net.Sockets;

namespace StandIns;

/// <summary>The TCP side the MongoDB and Tarantool stand-ins share.</summary>
public static class Loopback
{
    /// <summary>Listens on 127.0.0.1 at the port (0: a free one), serves each connection, returns the port.</summary>
    public static int Listen(int port, Func<TcpClient, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
                _ = serve(await listener.AcceptTcpClientAsync());
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
