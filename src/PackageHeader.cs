/*
 * Reads the fixed-size header that starts every message off a socket and decodes it. receiveHeader
 * fills a PACKAGE_LEN buffer from the stream. The constructor then decodes that buffer in this
 * order: length, command, a skipped integer, source IP and target IP.
 */
using System;
using System.Net.Sockets;
using Utility;

namespace NetWork
{
    public class PackageHeader
    {
        private Log log = new Log();

        /// <summary>
        /// Both receivers size their buffers with this value, and the constructor rejects a buffer
        /// of any other length.
        /// </summary>
        public static int PACKAGE_LEN = 20;

        private byte[] buffer;

        private int cmd = 0;
        public int Cmd
        {
            get { return this.cmd; }
            set { this.cmd = value; }
        }
        private int len = 0;
        public int Len
        {
            get { return len; }
            set { len = value; }
        }

        string targetIp = String.Empty;
        public string TargetIp
        {
            get { return this.targetIp; }
            set { this.targetIp = value; }
        }
        string sourceIp = String.Empty;
        public string SourceIp
        {
            get { return this.sourceIp; }
            set { this.sourceIp = value; }
        }

        public PackageHeader(byte[] buffer)
        {
            // A short read from receiveHeader, say 12 bytes, is rejected here before any field is
            // decoded.
            if (buffer == null || buffer.Length != PackageHeader.PACKAGE_LEN)
            {
                throw new ApplicationException("can not init the package header");
            }
            this.buffer = buffer;

            ReadStream rs = new ReadStream(buffer, 0, buffer.Length);

            len = rs.ReadInt32();
            cmd = rs.ReadInt32();
            // This read only advances past the third field; its value is dropped.
            rs.ReadInt32();
            sourceIp = rs.ReadIp().ToString();
            targetIp = rs.ReadIp().ToString();

            log.Info("收到" + this.sourceIp + "请求");
            log.Info("*****************************");
        }

        /// <summary>
        /// The header may arrive in several segments: reads until the buffer holds PACKAGE_LEN
        /// bytes or the peer closes, and returns how many bytes came; fewer means a cut-short header.
        /// </summary>
        internal static int receiveHeader(Socket socket, byte[] buffer)
        {
            int received = 0;
            int count = -1;
            // count starts at -1 so the loop runs at least once, and a Receive that returns 0
            // means the peer closed. Example: segments of 12 and then 8 bytes add up to 20 and
            // stop the loop.
            while (received < PACKAGE_LEN && count != 0)
            {
                count = socket.Receive(buffer, received, PACKAGE_LEN - received, SocketFlags.None);
                received += count;
            }
            return received;
        }
    }
}
