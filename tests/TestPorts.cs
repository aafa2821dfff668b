// Linked into every test project (tests/Directory.Build.props): the tests' servers listen on free loopback ports.
using System.Net;
using System.Net.Sockets;

internal static class TestPorts
{
    /// <summary>A loopback port the system gives a listener, free again once the listener stops.</summary>
    internal static int Free()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
