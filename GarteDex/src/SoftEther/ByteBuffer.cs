using System;
using System.Text;
using System.Net;

namespace SoftEther
{
    /// <summary>
    /// Fixed-size buffer with one cursor shared by writing and reading. length is the highest
    /// position written so far. It never grows, so an Add past its capacity throws.
    /// </summary>
    public class ByteBuffer
    {
        public int length;
        public int pos;
        public byte[] buffer;
        public ByteBuffer(int size = 2048)
        {
            this.buffer = new byte[size];
        }
        public void Add(byte[] b, int l)
        {
            Array.Copy(b, 0, buffer, pos, l);
            pos += l;
            if (pos > length)
            {
                length = pos;
            }
        }
        /// <summary>
        /// Checks against length, not capacity, so a read can never return bytes that were never
        /// written.
        /// </summary>
        public byte[] Read(int length)
        {
            if (length < 0 || pos < 0 || pos > this.length || length > this.length - pos)
            {
                throw new ArgumentOutOfRangeException("length");
            }
            byte[] ret = new byte[length];
            Array.Copy(buffer, pos, ret, 0, length);
            pos += length;
            return ret;
        }
        /// <summary>
        /// Reads a 4-byte big-endian length, then decodes that many bytes as UTF-8, which also
        /// reads plain ASCII strings. extra drops the one byte counted for a terminator.
        /// </summary>
        public string ReadString(bool extra = false)
        {
            int l = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(Read(4), 0));
            return Encoding.UTF8.GetString(Read(l - (extra ? 1 : 0)));
        }
    }

}
