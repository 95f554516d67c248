using System;
using System.IO;
using System.Net;

namespace Utility
{
    /// <summary>
    /// Reads fields one after another from a part of a byte buffer, starting at its offset.
    /// </summary>
    public class ReadStream
    {
        private byte[] buffer;
        private int position;
        private int end;

        public ReadStream(byte[] buffer, int offset, int length)
        {
            this.buffer = buffer;
            this.position = offset;
            this.end = offset + length;
        }

        /// <summary>
        /// 4 bytes, little-endian, as BitConverter.GetBytes writes an int.
        /// </summary>
        public int ReadInt32()
        {
            return BitConverter.ToInt32(this.buffer, this.take(4));
        }

        /// <summary>
        /// 4 bytes of an IPv4 address, in the order IPAddress.GetAddressBytes gives them.
        /// </summary>
        public IPAddress ReadIp()
        {
            return new IPAddress(new ReadOnlySpan<byte>(this.buffer, this.take(4), 4));
        }

        private int take(int count)
        {
            if (this.position + count > this.end)
            {
                throw new EndOfStreamException("read past the end of the stream");
            }
            int start = this.position;
            this.position += count;
            return start;
        }
    }
}
