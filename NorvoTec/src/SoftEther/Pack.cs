/*
 * Builds and parses the element-list messages that SoftEther.Connection sends and receives. A Pack
 * holds named Elements; each has one wire type and a list of Values, and ByteBuffer is the cursor
 * both directions use. GetBuffer writes a 4-byte length, a 4-byte element count and then each
 * element's bytes. FromBytes reads the same layout back from a reply that still starts with its
 * length prefix. Integers on the wire are big-endian, converted with IPAddress.HostToNetworkOrder
 * in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SoftEther
{
    public class Pack
    {
        /// <summary>
        /// Insertion order is also wire order. Names may repeat, and lookups return the first
        /// match.
        /// </summary>
        public List<Element> elements;
        public Pack()
        {
            elements = new List<Element>();
        }
        /// <summary>
        /// Creates new Element objects but adds the same Value instances. Editing a Value through
        /// the copy changes the source too, while adding or removing elements does not.
        /// </summary>
        public Pack(Pack p)
        {
            elements = new List<Element>();
            foreach (Element e in p.elements)
            {
                Element ee = new Element(e.name, e.type);
                foreach(Value v in e.values)
                {
                    ee.AddValue(v);
                }
                this.elements.Add(ee);                
            }
        }

        /// <summary>
        /// The buffer must begin with the 4-byte length prefix, as SendPack supplies it.
        /// </summary>
        public Pack(byte[] buffer, int length)
        {
            elements = new List<Element>();
            FromBytes(buffer, length);
        }

        public override string ToString()
        {
            if(elements.Count == 0)
            {
                return "EMPTY";
            }
            else{
                String r = "";
                foreach(Element e in elements)
                {
                    r += e.ToString() + "\r\n";
                }
                return r;
            }
        }

        public bool HasElement(String name)
        {
            foreach(Element e in elements)
            {
                if(e.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first element with that name, or null. GetObject and SetObject call
        /// HasElement first.
        /// </summary>
        public Element this[String key]
        {
            get {
                foreach (Element e in elements)
                {
                    if (e.name == key)
                    {
                        return e;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The first field counts every byte after itself. For one Int element named ab, the
        /// element takes 4+2+4+4+4 = 18 bytes, so the buffer is 26 bytes long and starts with 22
        /// (18 plus the 4-byte count), followed by the count 1.
        /// </summary>
        public ByteBuffer GetBuffer()
        {
            int size = 0;
            List<ByteBuffer> buffers = new List<ByteBuffer>();
            foreach(Element e in elements)
            {
                ByteBuffer b = e.ToBytes();
                buffers.Add(b);
                size += b.length;
            }
            ByteBuffer bb = new ByteBuffer(size + 8);
            bb.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(size + 4)), 4);
            bb.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(elements.Count)), 4);
            foreach(ByteBuffer b in buffers)
            {
                bb.Add(b.buffer, b.length);
            }
            return bb;
        }

        public void AddElement(Element e)
        {
            elements.Add(e);
        }


        /// <summary>
        /// The input is copied into its own ByteBuffer and pos is rewound, because Add leaves the
        /// cursor at the end. Each element is read in order: name, type code, value count, then
        /// each value in the layout for that type. The element's type, not anything stored per
        /// value, picks the parser for every value.
        /// </summary>
        public void FromBytes(byte[] buffer, int length)
        {
            ByteBuffer b = new ByteBuffer(length);
            b.Add(buffer, length);
            b.pos = 0;
            int packLength = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(b.Read(4), 0)); //Not used here
            int numElements = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(b.Read(4), 0));
            for (int i = 0; i < numElements; i++)
            {
                // ReadString(true) reads one byte less than the stated length, undoing the +1 that
                // Element.ToBytes writes for names.
                String name = b.ReadString(true);
                Value.ValueType type = (Value.ValueType)IPAddress.HostToNetworkOrder(BitConverter.ToInt32(b.Read(4), 0));
                Element e = new Element(name, type);
                int numValues = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(b.Read(4), 0));
                for (int j = 0; j < numValues; j++)
                {
                    if (type == Value.ValueType.Int)
                    {
                        Value v = new Value(IPAddress.HostToNetworkOrder(BitConverter.ToInt32(b.Read(4), 0)));
                        e.AddValue(v);
                    }
                    else if(type == Value.ValueType.Int64)
                    {
                        Value v = new Value(IPAddress.HostToNetworkOrder(BitConverter.ToInt64(b.Read(8), 0)));
                        e.AddValue(v);
                    }
                    else if(type == Value.ValueType.String)
                    {
                        Value v = new Value(b.ReadString());
                        e.AddValue(v);
                    }
                    else if (type == Value.ValueType.UnicodeString)
                    {
                        // The trailing NUL counted in the length arrives with the text, and
                        // Replace strips every NUL in it, not only the last.
                        Value v = new Value(b.ReadString().Replace("\0",""), true);
                        e.AddValue(v);
                    }
                    else if(type == Value.ValueType.Data)
                    {
                        // Data values carry their own 4-byte length ahead of the raw bytes.
                        int len = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(b.Read(4),0));
                        Value v = new Value(b.Read(len));
                        e.AddValue(v);
                    }
                }
                elements.Add(e);
            }
        }

    }

    /// <summary>
    /// One named field of a Pack. The element's type is written once and used by readers to parse
    /// all of its values, while each Value serializes itself by its own type.
    /// </summary>
    public class Element
    {
        public String name;
        public List<Value> values;
        public Value.ValueType type;

        public override string ToString()
        {
            String result = "";
            foreach (Value v in values)
            {
                if (result != "")
                {
                    result += ", ";
                }
                result += v.ToString();
            }
            return name + ": " + result;
        }

        /// <summary>
        /// Matches only values of plain String type; a UnicodeString value with the same text does
        /// not count.
        /// </summary>
        public bool HasString(String s)
        {
            foreach(Value v in values)
            {
                if(v.type == Value.ValueType.String)
                {
                    if(v.stringValue == s)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public Element(String name, Value.ValueType type)
        {
            this.name = name;
            this.type = type;
            this.values = new List<Value>();
        }

        /// <summary>
        /// Takes its type from the value, which is how GetObject can send a key as either String or
        /// UnicodeString.
        /// </summary>
        public Element(String name, Value value)
        {
            this.name = name;
            this.type = value.type;
            this.values = new List<Value>() { value };
        }

        public Element(String name, String v, bool unicode = false)
        {
            this.name = name;
            this.type = unicode ? Value.ValueType.UnicodeString : Value.ValueType.String;
            this.values = new List<Value>() { new Value(v, unicode) };
        }

        public Element(String name, int v)
        {
            this.name = name;
            this.type = Value.ValueType.Int;
            this.values = new List<Value>() { new Value(v) };
        }
        public Element(String name, long v)
        {
            this.name = name;
            this.type = Value.ValueType.Int64;
            this.values = new List<Value>() { new Value(v) };
        }
        public Element(String name, byte[] v)
        {
            this.name = name;
            this.type = Value.ValueType.Data;
            this.values = new List<Value>() { new Value(v) };
        }

        public void AddValue(Value v)
        {
            this.values.Add(v);
        }

        /// <summary>
        /// The buffer is sized exactly: 12 bytes of length, type and count fields, plus the name,
        /// plus the value sizes from GetSize. The name length is written one above the number of
        /// name bytes that follow, and it is followed by no terminator.
        /// </summary>
        public ByteBuffer ToBytes()
        {
            int size = 0;
            foreach (Value v in values)
            {
                size += v.GetSize();
            }
            ByteBuffer b = new ByteBuffer(size + 12 + name.Length);
            b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(name.Length + 1)), 4);
            b.Add(Encoding.ASCII.GetBytes(name), name.Length);
            b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)type)), 4);
            b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(values.Count)), 4);
            foreach (Value v in values)
            {
                ByteBuffer b2 = v.ToBytes();
                b.Add(b2.buffer, b2.length);
            }
            return b;
        }
    }

    /// <summary>
    /// Holds one typed value, with only the field that matches type filled in. String and
    /// UnicodeString both keep their text in stringValue, which GetSize, ToString and ToBytes read
    /// for either type.
    /// </summary>
    public class Value
    {
        public ValueType type;
        public int intValue;
        public long int64Value;
        public byte[] dataValue;
        public String stringValue;
        public String unicodeStringValue;
        /// <summary>
        /// These numbers are the type codes written to and read from the wire.
        /// </summary>
        public enum ValueType
        {
            Int = 0,
            Data = 1,
            String = 2,
            UnicodeString = 3,
            Int64 = 4,
        };
        public Value(int v)
        {
            this.type = ValueType.Int;
            this.intValue = v;
        }

        public Value(long v)
        {
            this.type = ValueType.Int64;
            this.int64Value = v;
        }


        public Value(String s, bool unicode = false)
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
        /// Must equal the byte count ToBytes produces, because Element.ToBytes sizes its buffer
        /// from it. UnicodeString adds 5, the 4-byte length plus the trailing NUL: "é" is 2 UTF-8
        /// bytes, so 7. String counts characters, which equals the ASCII byte count.
        /// </summary>
        public int GetSize()
        {
            if (type == ValueType.Int)
            {
                return 4;
            }
            else if (type == ValueType.String)
            {
                return this.stringValue.Length + 4;
            }
            else if (type == ValueType.Data)
            {
                return this.dataValue.Length + 4;
            }
            else if (type == ValueType.UnicodeString)
            {
                return Encoding.UTF8.GetByteCount(this.stringValue) + 5;
            }
            else if (type == ValueType.Int64)
            {
                return 8;
            }
            else return 0;
        }

        public override string ToString()
        {
            if (type == ValueType.Int)
            {
                return "INT32: " + intValue;
            }
            else if (type == ValueType.String)
            {
                return "STRING: " + stringValue;
            }
            else if (type == ValueType.Data)
            {
                return "DATA: " + dataValue.Length + " bytes";
            }
            else if (type == ValueType.UnicodeString)
            {
                return "USTRING: " + stringValue;
            }
            else if (type == ValueType.Int64)
            {
                return "INT64: " + int64Value;
            }
            else return "UNKNOWN";
        }

        /// <summary>
        /// Int and Int64 are fixed 4 and 8 bytes with no length field. String and Data are a 4-byte
        /// big-endian length followed by the bytes; for String the length is the character count.
        /// An unknown type yields an empty buffer.
        /// </summary>
        public ByteBuffer ToBytes()
        {
            if (type == ValueType.Int)
            {
                ByteBuffer b = new ByteBuffer(4);
                b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(intValue)), 4);
                return b;
            }
            else if (type == ValueType.String)
            {
                ByteBuffer b = new ByteBuffer(this.stringValue.Length + 4);
                b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(stringValue.Length)), 4);
                b.Add(Encoding.ASCII.GetBytes(stringValue), stringValue.Length);
                return b;
            }
            else if (type == ValueType.Data)
            {
                ByteBuffer b = new ByteBuffer(this.dataValue.Length + 4);
                b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dataValue.Length)), 4);
                b.Add(dataValue, dataValue.Length);
                return b;
            }
            else if (type == ValueType.UnicodeString)
            {
                // Sent as UTF-8 with a trailing NUL that the length includes: "abc" goes out as 4,
                // then a, b, c, 0.
                byte[] utf8 = Encoding.UTF8.GetBytes(stringValue + "\0");
                ByteBuffer b = new ByteBuffer(utf8.Length + 4);
                b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(utf8.Length)), 4);
                b.Add(utf8, utf8.Length);
                return b;
            }
            else if (type == ValueType.Int64)
            {
                ByteBuffer b = new ByteBuffer(8);
                b.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(int64Value)), 8);
                return b;
            }
            else return new ByteBuffer(0);
        }
    }

    /// <summary>
    /// Fixed-size array with one cursor pos for both appending and reading, and length as the
    /// high-water mark of writes. Capacity never grows, so Add or Read past the end of the array
    /// makes Array.Copy throw. That is why callers size the buffer exactly before filling it.
    /// </summary>
    public class ByteBuffer
    {
        public int length = 0;
        public int pos = 0;
        public byte[] buffer;

        public ByteBuffer(int size = 2048)
        {
            this.buffer = new byte[size];
        }

        /// <summary>
        /// Writes at pos rather than at length, so moving pos back makes a later Add overwrite
        /// earlier bytes. length only ever grows.
        /// </summary>
        public void Add(byte[] b, int l)
        {
            Array.Copy(b, 0, this.buffer, this.pos, l);
            this.pos += l;
            if (this.pos > this.length)
            {
                this.length = this.pos;
            }
        }

        /// <summary>
        /// Bounds are the array size, not length, so a read is allowed anywhere within the
        /// allocated array.
        /// </summary>
        public byte[] Read(int length)
        {
            byte[] b = new byte[length];
            Array.Copy(buffer, pos, b, 0, length);
            pos += length;
            return b;
        }

        public String ReadString(bool extra = false)
        {
            // The prefix is big-endian. With extra set, a prefix of 0 asks Read for -1 bytes,
            // which throws.
            int len = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(Read(4), 0));
            // Decodes as UTF-8, which also reads the ASCII that plain strings are written in. With
            // extra set, one byte less than the stated length is read, matching how element names
            // are written.
            return Encoding.UTF8.GetString(Read(len - (extra ? 1 : 0)));
        }
    }
}
