/*
 * Checks that PackageHeader reads a 20-byte header built field by field with BitConverter and
 * IPAddress byte order, and that it rejects input that is null or not 20 bytes long. The header
 * helper is also used by the server and client tests to build their requests.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace NetWork.Tests
{
    public class PackageHeaderTests
    {
        /// <summary>
        /// A 20-byte header: length, command, a skipped int, source and target IPv4 address.
        /// </summary>
        public static byte[] header(int len, int cmd, string sourceIp, string targetIp)
        {
            return BitConverter.GetBytes(len)
                .Concat(BitConverter.GetBytes(cmd))
                .Concat(BitConverter.GetBytes(-1))
                .Concat(IPAddress.Parse(sourceIp).GetAddressBytes())
                .Concat(IPAddress.Parse(targetIp).GetAddressBytes())
                .ToArray();
        }

        [Fact]
        public void parsesEveryField()
        {
            // 300 is not PACKAGE_LEN, so the test shows that Len comes from the bytes.
            PackageHeader h = new PackageHeader(header(300, SystemCmd.GAMERESULTCmd, "127.1.2.3", "127.4.5.6"));

            Assert.Equal(300, h.Len);
            Assert.Equal(SystemCmd.GAMERESULTCmd, h.Cmd);
            Assert.Equal("127.1.2.3", h.SourceIp);
            Assert.Equal("127.4.5.6", h.TargetIp);
        }

        [Fact]
        public void refusesNullAndOtherLengths()
        {
            Assert.Throws<ApplicationException>(() => new PackageHeader(null));
            // 19 bytes is one short of what the header helper produces.
            Assert.Throws<ApplicationException>(() => new PackageHeader(new byte[19]));
        }
    }
}
