/*
 * Holds a named, typed list of values that serialises to one pack field. Constructors take a
 * single value, or only a type with an empty list for Pack.FromBytes to fill through AddValue.
 * ToBytes sizes its buffer from each Value's GetSize and then appends each Value's own encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SoftEther
{
    public class Element
    {
        public string name;
        public List<Value> values;
        /// <summary>
        /// Written once for the whole element, so every value in the list is expected to share it.
        /// </summary>
        public Value.ValueType type;

        public override string ToString()
        {
            string buf = "";
            foreach( Value v in values )
            {
                if( buf != "" ) buf += ", ";
                buf += v.ToString();
            }

            return name + ": " + buf;
        }

        /// <summary>
        /// Only plain String values are compared; a UnicodeString with the same text does not
        /// match.
        /// </summary>
        public bool HasString(string s)
        {
            foreach (Value v in values)
            {
                if (v.type == Value.ValueType.String && v.stringValue == s)
                    return true;
            }
            return false;
        }

        public Element(string name, Value.ValueType type)
        {
            this.name = name;
            this.type = type;
            this.values = new List<Value>();
        }
        public Element(string name, Value value)
        {
            this.name = name;
            this.type = value.type;
            this.values = new List<Value>() { value };
        }

        public Element( string name, string v, bool unicode = false )
        {
            this.name = name;
            this.type = unicode ? Value.ValueType.UnicodeString : Value.ValueType.String;
            this.values = new List<Value>() { new Value( v, unicode ) };
        }

        public Element( string name, int v )
        {
            this.name = name;
            this.type = Value.ValueType.Int;
            this.values = new List<Value>() { new Value( v ) };
        }

        public Element( string name, long v )
        {
            this.name = name;
            this.type = Value.ValueType.Int64;
            this.values = new List<Value>() { new Value( v ) };
        }

        public Element( string name, byte[] v )
        {
            this.name = name;
            this.type = Value.ValueType.Data;
            this.values = new List<Value>() { new Value( v ) };
        }

        public void AddValue( Value v )
        {
            this.values.Add(v);
        }

        public ByteBuffer ToBytes()
        {
            ByteBuffer output;
            int total = 0;

            foreach( Value v in values )
            {
                total += v.GetSize();
            }

            // The header takes 12 bytes (name length, type, count) plus one ASCII byte per name
            // character. For "Port" with one Int value that is 4 + 4 + 4 + 4 + 4 = 20 bytes, which
            // is exactly 4 + 12 + 4.
            output = new ByteBuffer( total + 12 + this.name.Length );

            // The length written is one more than the name bytes sent; the reader drops that byte
            // by calling ReadString(true).
            output.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( name.Length + 1 ) ), 4 );
            output.Add( Encoding.ASCII.GetBytes( name ), name.Length );
            output.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( (int)type ) ), 4 );
            output.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( values.Count ) ), 4 );

            foreach( Value v in values )
            {
                ByteBuffer b = v.ToBytes();
                output.Add( b.buffer, b.length );
            }

            return output;

        }
    }
}
