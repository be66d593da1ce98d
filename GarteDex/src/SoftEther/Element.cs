/*
 * A named element of a Pack, holding an ordered list of Values under one declared type, with code
 * to print it and to write it in the binary Pack layout. ToBytes writes a 4-byte big-endian name
 * length that counts one extra byte, then the ASCII name, the type code, the value count, and each
 * Value's own bytes. Pack.FromBytes reads names with ReadString(true), which drops that extra
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace SoftEther
{
    public class Element
    {
        public string name;
        public List<Value> values;

        public Value.ValueType type;
        
        public override string ToString()
        {
            string val = "";
            foreach (Value v in values)
            {
                if (val != "")
                {
                    val += ", ";
                }
                val += v.ToString();
            }
            return (this.name + ": " + val);
        }
        /// <summary>
        /// Matches only values of type String, never UnicodeString ones.
        /// </summary>
        public bool HasString(string s)
        {
            foreach (Value v in values)
            {
                if (v.type == Value.ValueType.String &&
                    v.stringValue == s)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Starts with no values. Pack uses this constructor when copying or parsing and then fills
        /// the list with AddValue.
        /// </summary>
        public Element(string name, Value.ValueType type) {
            this.name = name;
            this.type = type;
            this.values = new List<Value>();
        }
        public Element(string name, Value value)
        {
            this.name = name;
            this.type = value.type;
            
            this.values = new List<Value>() {
                value
            };
        }
        public Element(string name, string v, bool unicode = false)
        {
            this.name = name;
            this.type = unicode ? Value.ValueType.UnicodeString : Value.ValueType.String;
            this.values = new List<Value>() {
                new Value(v, unicode)
            };
        }
        public Element(string name, int v)
        {
            this.name = name;
            this.type = Value.ValueType.Int;
            this.values = new List<Value>() {
                new Value(v)
            };
        }
        public Element(string name, Int64 v)
        {
            this.name = name;
            this.type = Value.ValueType.Int64;
            this.values = new List<Value>() {
                new Value(v)
            };
        }
        public Element(string name, byte[] v)
        {
            this.name = name;
            this.type = Value.ValueType.Data;
            this.values = new List<Value>() {
                new Value(v)
            };
        }
        /// <summary>
        /// The element's type stays as it is here, and ToBytes writes that one type for all values.
        /// </summary>
        public void AddValue(Value v)
        {
            this.values.Add(v);
        }
        public ByteBuffer ToBytes()
        {
            int buflen = 0;
            foreach (Value v in values)
            {
                buflen += v.GetSize();
            }
            // Worked size: the name "Port" with one Int value needs 4 + 4 + 4 + 4 + 4 = 20 bytes.
            // buflen 4 + 12 + name length 4 gives exactly that.
            ByteBuffer ret = new ByteBuffer(buflen + 12 + name.Length);
            ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(name.Length + 1)), 4);
            ret.Add(Encoding.ASCII.GetBytes(name), name.Length);
            ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)type)), 4);
            ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(values.Count)), 4);
            foreach (Value v in values)
            {
                ByteBuffer tmp = v.ToBytes();
                ret.Add(tmp.buffer, tmp.length);
            }
            return ret;
        }
    }
}
