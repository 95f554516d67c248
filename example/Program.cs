using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace NetWork.Example
{
    /// <summary>
    /// A caller's part: a server on 127.0.0.1, a client that sends it one JOINGAMECmd header, then
    /// both stop. What it prints is the library's own log.
    /// </summary>
    class Program
    {
        static void Main()
        {
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            TcpServer server = new TcpServer("127.0.0.1", port);
            server.run();

            TcpClient client = new TcpClient("127.0.0.1", port);
            byte[] header = BitConverter.GetBytes(PackageHeader.PACKAGE_LEN)
                .Concat(BitConverter.GetBytes(SystemCmd.JOINGAMECmd))
                .Concat(BitConverter.GetBytes(0))
                .Concat(IPAddress.Loopback.GetAddressBytes())
                .Concat(IPAddress.Loopback.GetAddressBytes())
                .ToArray();
            client.SendMessge(header);

            Thread.Sleep(500);
            client.stopSocket();
            server.stopSocket();
        }
    }
}
