/*
 * Runs TcpServer and TcpClient over loopback and checks what they log, which the constructor
 * captures by sending the console to a StringWriter. Each test gets a free port by binding a
 * listener to port 0, reading the port it was given and releasing it, so the server or peer under
 * test can bind that port next. waitForLog polls the captured text up to 100 times at 50 ms, about
 * five seconds, and then fails with the whole log. Tests also count repeated lines, so two clients
 * served in turn must produce the same line twice.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Every test reads the library's log from the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetWork.Tests
{
    public class ServerClientTests
    {
        private StringWriter output = new StringWriter();
        private int port;

        public ServerClientTests()
        {
            // Console.SetOut changes a process-wide writer, which is why parallel test runs are
            // turned off above.
            Console.SetOut(this.output);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        private string log()
        {
            // The writer set by Console.SetOut is wrapped in a synchronized TextWriter, so holding
            // its lock stops a log write from changing the StringWriter while it is read.
            lock (Console.Out)
            {
                return this.output.ToString();
            }
        }

        /// <summary>
        /// Waits until the log holds the text at least the given number of times.
        /// </summary>
        private void waitForLog(string text, int times = 1)
        {
            // Regex.Escape makes the text match literally. The loop ends as soon as the count
            // reaches times, or after 100 tries.
            for (int i = 0; i < 100 && Regex.Matches(this.log(), Regex.Escape(text)).Count < times; i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(Regex.Matches(this.log(), Regex.Escape(text)).Count >= times, text + " not logged " + times + " times:\n" + this.log());
        }

        private static bool listenThreadEnds(TcpServer server)
        {
            // listenThd is private, so it is read by reflection and renaming the field breaks this
            // helper. Join returns false if the thread is still running after 5000 ms.
            FieldInfo field = typeof(TcpServer).GetField("listenThd", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((Thread)field.GetValue(server)).Join(5000);
        }

        [Fact]
        public void serverServesClientsInTurn()
        {
            TcpServer server = new TcpServer("127.0.0.1", this.port);
            server.run();
            try
            {
                // Each client is served and stopped before the next one connects. Waiting for i
                // occurrences stops the first client's line from satisfying the second wait.
                for (int i = 1; i <= 2; i++)
                {
                    TcpClient client = new TcpClient("127.0.0.1", this.port);
                    client.SendMessge(PackageHeaderTests.header(PackageHeader.PACKAGE_LEN, SystemCmd.JOINGAMECmd, "127.0.0." + (10 + i), "127.0.0.1"));
                    this.waitForLog("无通信协议", i);
                    client.stopSocket();
                }
            }
            finally
            {
                server.stopSocket();
            }
            this.waitForLog("接收到请求127.0.0.1", 2);
            this.waitForLog("收到127.0.0.11请求");
            this.waitForLog("收到127.0.0.12请求");
        }

        [Fact]
        public void serverReadsSplitHeaderThenCloses()
        {
            TcpServer server = new TcpServer("127.0.0.1", this.port);
            server.run();
            try
            {
                TcpClient client = new TcpClient("127.0.0.1", this.port);
                byte[] header = PackageHeaderTests.header(PackageHeader.PACKAGE_LEN, SystemCmd.JOINGAMECmd, "127.0.0.9", "127.0.0.1");
                // The first 10 bytes hold the length, the command and half of the skipped int. The
                // rest follows 200 ms later, so the request appears in the log only if the server
                // joins both reads.
                client.SendMessge(header[..10]);
                Thread.Sleep(200);
                client.SendMessge(header[10..]);
                this.waitForLog("收到127.0.0.9请求");

                // The server closes the connection once the request is handled, so this read ends.
                bool ended = Task.Run(client.ReceiveMessge).Wait(5000);
                client.stopSocket();
                // The assertion comes after stopSocket, so the client is closed even when the read
                // never ended.
                Assert.True(ended);
            }
            finally
            {
                server.stopSocket();
            }
        }

        [Fact]
        public void serverRefusesShortHeader()
        {
            TcpServer server = new TcpServer("127.0.0.1", this.port);
            server.run();
            try
            {
                using (Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    peer.Connect(IPAddress.Loopback, this.port);
                    // Five bytes are fewer than a header, and Shutdown ends the stream, so the
                    // server sees the end of the data with an incomplete header.
                    peer.Send(new byte[5]);
                    peer.Shutdown(SocketShutdown.Both);
                }
                this.waitForLog("接收包头有误");
            }
            finally
            {
                server.stopSocket();
            }
        }

        [Fact]
        public void serverWithBadAddressServesNothing()
        {
            TcpServer server = new TcpServer("not an address", this.port);
            // The failure is logged by the constructor, before run. The thread that run starts
            // must still finish within 5 s.
            this.waitForLog("侦听socket端口失败！");
            server.run();
            Assert.True(listenThreadEnds(server));
        }

        [Fact]
        public void stoppedServerEndsAndRefuses()
        {
            TcpServer server = new TcpServer("127.0.0.1", this.port);
            server.run();
            server.stopSocket();

            Assert.True(listenThreadEnds(server));
            using (Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // After stopSocket nothing listens on the port, so the connection is refused.
                Assert.Throws<SocketException>(() => peer.Connect(IPAddress.Loopback, this.port));
            }
        }

        [Fact]
        public void clientLogsWhenNothingListens()
        {
            // The port was just released and nothing binds it, so the connection fails.
            TcpClient client = new TcpClient("127.0.0.1", this.port);
            client.stopSocket();
            this.waitForLog("连接服务器失败！");
        }

        [Fact]
        public void clientReceivesHeader()
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, this.port);
            peer.Start();
            try
            {
                TcpClient client = new TcpClient("127.0.0.1", this.port);
                // Waits up to 5,000,000 µs (5 s) for the client's pending connection, so
                // AcceptSocket does not block forever.
                Assert.True(peer.Server.Poll(5000000, SelectMode.SelectRead));
                using (Socket accepted = peer.AcceptSocket())
                {
                    accepted.Send(PackageHeaderTests.header(PackageHeader.PACKAGE_LEN, SystemCmd.JOINGAMECmd, "127.0.0.7", "127.0.0.1"));
                    client.ReceiveMessge();

                    byte[] split = PackageHeaderTests.header(PackageHeader.PACKAGE_LEN, SystemCmd.JOINGAMECmd, "127.0.0.8", "127.0.0.1");
                    accepted.Send(split[..10]);
                    // The second half is sent from another task while ReceiveMessge is already
                    // waiting, so the client must read the header across two receives.
                    Task rest = Task.Run(() => { Thread.Sleep(200); accepted.Send(split[10..]); });
                    client.ReceiveMessge();
                    rest.Wait();
                }
                client.stopSocket();
            }
            finally
            {
                peer.Stop();
            }
            this.waitForLog("收到127.0.0.7请求");
            this.waitForLog("收到127.0.0.8请求");
            // One log line for each of the two headers the client received.
            this.waitForLog("无通信协议", 2);
        }
    }
}
