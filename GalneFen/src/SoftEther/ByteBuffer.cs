/*
 * Holds a fixed-size byte array with a cursor. Add writes at pos and raises length to the furthest
 * byte written, while Read and ReadString consume from pos up to length.
 */
using System;
using System.Text;

namespace SoftEther
{
    /// <summary>
    /// Capacity is fixed at construction and Add never grows buffer, so callers size it to the
    /// exact bytes they will add.
    /// </summary>
    public class ByteBuffer
    {
        public int length;
        public int pos;
        public byte[] buffer;

        public ByteBuffer( int size = 2048 )
        {
            buffer = new byte[size];
        }
        public void Add( byte[] b, int l )
        {
            Array.Copy( b, 0, buffer, pos, l );
            pos += l;
            if ( pos > length )
                length = pos;
        }

        public byte[] Read( int length )
        {
            // Refuses to read past length. A filled buffer must first have pos reset to 0, as
            // Pack.FromBytes does.
            if ( length < 0 || pos < 0 || length > this.length - pos )
                throw new ArgumentOutOfRangeException( "length" );
            byte[] buf = new byte[length];
            Array.Copy( buffer, pos, buf, 0, length );
            pos += length;
            return buf;
        }
        public string ReadString(bool extra = false)
        {
            int size = System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(Read(4), 0));

            // UTF-8 also reads the ASCII that plain strings are written in.
            return Encoding.UTF8.GetString(Read(size - (extra ? 1 : 0)));
        }
    }
}
