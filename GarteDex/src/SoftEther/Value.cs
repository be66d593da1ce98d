/*
 * One typed value inside an Element, kept in the field that matches its type, together with its
 * wire encoding. GetSize predicts how many bytes ToBytes will produce so that Element.ToBytes can
 * size its buffer, so the two must change together. Integers are written big-endian, and strings
 * and data get a 4-byte big-endian length first.
 */
using System;
using System.Text;
using System.Net;

namespace SoftEther
{
    public class Value
    {
        /// <summary>
        /// The declared order gives the codes written on the wire: Int 0, Data 1, String 2,
        /// UnicodeString 3, Int64 4. Reordering the members changes the format.
        /// </summary>
        public enum ValueType
        {
            Int, Data, String, UnicodeString, Int64
        }
        public ValueType type;
        public int intValue;
        public Int64 int64Value;
        public byte[] dataValue;
        public string stringValue;
        public string unicodeStringValue;

        public Value(int v)
        {
            this.type = ValueType.Int;
            this.intValue = v;
        }
        public Value(Int64 v)
        {
            this.type = ValueType.Int64;
            this.int64Value = v;
        }
        /// <summary>
        /// Both string kinds keep their text in stringValue; the unicode flag only selects the
        /// type, and with it the encoding.
        /// </summary>
        public Value(string s, bool unicode = false)
        {
            this.type = unicode ? ValueType.UnicodeString : ValueType.String;
            this.stringValue = s;
        }
        public Value(byte[] v)
        {
            this.type = ValueType.Data;
            this.dataValue = v;
        }
        /// <summary>
        /// Worked check for the UnicodeString "é": UTF-8 takes 2 bytes, and adding the null and the
        /// 4-byte prefix gives 7, which matches ToBytes. A type outside the five gives 0, matching
        /// the empty buffer ToBytes returns.
        /// </summary>
        public int GetSize()
        {
            if (type == ValueType.Int) {
                return 4;
            } else if (type == ValueType.String) {
                return stringValue.Length + 4;
            } else if (type == ValueType.Data) {
                return dataValue.Length + 4;
            } else if (type == ValueType.UnicodeString) {
                return Encoding.UTF8.GetByteCount(stringValue) + 5;
            } else if (type == ValueType.Int64)
            {
                return 8;
            }
            return 0;
        }
        public override string ToString()
        {
            if (type == ValueType.Int)
            {
                return "INT32: " + intValue;
            } else if (type == ValueType.String)
            {
                return "STRING: " + stringValue;
            } else if (type == ValueType.Data)
            {
                return "DATA: " + dataValue.Length + " bytes";
            } else if (type == ValueType.UnicodeString)
            {
                return "USTRING: " + stringValue;
            } else if (type == ValueType.Int64)
            {
                return "INT64: " + int64Value;
            }

            return "UNKNOWN";
        }
        public ByteBuffer ToBytes()
        {
            if (type == ValueType.Int)
            {
                ByteBuffer ret = new ByteBuffer(4);
                ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(intValue)), 4);
                return ret;
            } else if (type == ValueType.String)
            {
                // Plain strings go out as ASCII with no terminator, and the length written is the
                // character count.
                ByteBuffer ret = new ByteBuffer(stringValue.Length + 4);
                ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(stringValue.Length)), 4);
                ret.Add(Encoding.ASCII.GetBytes(stringValue), stringValue.Length);
                return ret;
            } else if (type == ValueType.Data)
            {
                ByteBuffer ret = new ByteBuffer(dataValue.Length + 4);
                ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dataValue.Length)), 4);
                ret.Add(dataValue, dataValue.Length);
                return ret;
            } else if (type == ValueType.UnicodeString)
            {
                // Unicode strings go out as UTF-8 with a trailing null that is counted in the
                // length prefix.
                byte[] utf8 = Encoding.UTF8.GetBytes(stringValue + "\0");
                ByteBuffer ret = new ByteBuffer(utf8.Length + 4);
                ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(utf8.Length)), 4);
                ret.Add(utf8, utf8.Length);
                return ret;
            } else if (type == ValueType.Int64)
            {
                ByteBuffer ret = new ByteBuffer(8);
                ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(int64Value)), 8);
                return ret;
            }
            return new ByteBuffer(0);
        }
    }
}
