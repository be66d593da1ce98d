/*
 * Stores a tagged value of one of five wire types, with only the field that matches type set.
 * ToBytes encodes it, and GetSize predicts the encoded length so that Element can allocate its
 * buffer exactly, which means the two must change together. UnicodeString and String both keep
 * their text in stringValue.
 */
using System;
using System.Text;
using System.Net;

namespace SoftEther
{
    public class Value
    {
        /// <summary>
        /// Each member's ordinal, from Int as 0 to Int64 as 4, is written as the element type and
        /// read back by Pack.FromBytes, so reordering or inserting members changes the wire format.
        /// </summary>
        public enum ValueType
        {
            Int,
            Data,
            String,
            UnicodeString,
            Int64,
        }

        public ValueType type;
        public int intValue;
        public long int64Value;
        public byte[] dataValue;
        public string stringValue, unicodeStringValue;

        public Value( int v )
        {
            type = ValueType.Int;
            intValue = v;
        }

        public Value( long v )
        {
            type = ValueType.Int64;
            int64Value = v;
        }

        public Value( string s, bool unicode = false )
        {
            type = unicode ? ValueType.UnicodeString : ValueType.String;
            stringValue = s;
        }

        public Value( byte[] v )
        {
            type = ValueType.Data;
            dataValue = v;
        }

        /// <summary>
        /// Must equal the length ToBytes produces. String "abc" gives 3 + 4 = 7. UnicodeString "é"
        /// gives 2 UTF-8 bytes plus the NUL and the 4-byte count, computed as 2 + 5 = 7. An
        /// unrecognised type gives 0, which matches the empty buffer ToBytes returns.
        /// </summary>
        public int GetSize()
        {
            if( type == ValueType.Int )
                return 4;
            else if( type == ValueType.String )
                return stringValue.Length + 4;
            else if( type == ValueType.Data )
                return dataValue.Length + 4;
            else if( type == ValueType.UnicodeString )
                return Encoding.UTF8.GetByteCount( stringValue ) + 5;
            else if( type == ValueType.Int64 )
                return 8;

            return 0;
        }

        /// <summary>
        /// Labels each value by its type for the text dumps made by Element.ToString and
        /// Pack.ToString.
        /// </summary>
        public override string ToString()
        {
            if( type == ValueType.Int )
                return "INT32: " + intValue.ToString();
            else if( type == ValueType.String )
                return "STRING: " + stringValue;
            else if( type == ValueType.Data )
                return "DATA: " + dataValue.Length.ToString() + " bytes";
            else if( type == ValueType.UnicodeString )
                return "USTRING: " + stringValue;
            else if( type == ValueType.Int64 )
                return "INT64: " + int64Value.ToString();

            return "UNKNOWN";
        }

        /// <summary>
        /// All counts are big-endian. Plain strings are encoded ASCII at one byte per character, so
        /// Length equals the byte count, and non-ASCII characters become '?'. Unicode strings are
        /// encoded UTF-8.
        /// </summary>
        public ByteBuffer ToBytes()
        {
            if( type == ValueType.Int )
            {
                ByteBuffer b = new ByteBuffer( 4 );
                b.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( intValue ) ), 4 );
                return b;
            }
            else if( type == ValueType.String )
            {
                ByteBuffer b = new ByteBuffer( stringValue.Length + 4 );
                b.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( this.stringValue.Length ) ), 4 );
                b.Add( Encoding.ASCII.GetBytes( this.stringValue ), this.stringValue.Length );
                return b;
            }
            else if( type == ValueType.Data )
            {
                ByteBuffer b = new ByteBuffer( dataValue.Length + 4 );
                b.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( this.dataValue.Length ) ), 4 );
                b.Add( this.dataValue, this.dataValue.Length );
                return b;
            }
            else if( type == ValueType.UnicodeString )
            {
                // The NUL is appended before encoding and counted in the length, so Pack.FromBytes
                // has to strip it.
                byte[] utf8 = Encoding.UTF8.GetBytes( this.stringValue + "\0" );
                ByteBuffer b = new ByteBuffer( utf8.Length + 4 );
                b.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( utf8.Length ) ), 4 );
                b.Add( utf8, utf8.Length );
                return b;
            }
            else if( type == ValueType.Int64 )
            {
                ByteBuffer b = new ByteBuffer( 8 );
                b.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( int64Value ) ), 8 );
                return b;
            }


            // An unrecognised type encodes to no bytes, in step with GetSize returning 0.
            return new ByteBuffer( 0 );
        }
    }
}
