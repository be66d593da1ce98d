/*
 * An ordered list of Elements that turns into, and is parsed from, the binary message Connection
 * exchanges. GetBuffer writes a 4-byte length covering everything after it, then the element
 * count, then each element's bytes. FromBytes reads the same layout back and picks how to read
 * each value from its element's type. Every integer on the wire is big-endian, converted with
 * HostToNetworkOrder in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace SoftEther
{
    public class Pack
    {
        public List<Element> elements;
        public Pack()
        {
            elements = new List<Element>();
        }
        /// <summary>
        /// Copies the element list and each element's value list, but the Value objects themselves
        /// stay shared with p.
        /// </summary>
        public Pack(Pack p)
        {
            elements = new List<Element>();
            foreach (Element e in p.elements)
            {
                Element ne = new Element(e.name, e.type);
                foreach (Value v in e.values)
                {
                    ne.AddValue(v);
                }
                elements.Add(ne);
            }
        }
        public Pack(byte[] buffer, int length)
        {
            elements = new List<Element>();
            FromBytes(buffer, length);
        }
        public override string ToString()
        {
            if (elements.Count == 0)
            {
                return "EMPTY";
            }

            string ret = "";
            foreach (Element e in elements)
            {
                ret += e.ToString() + "\r\n";
            }
            return ret;
        }
        public bool HasElement(string name)
        {
            foreach (Element e in elements)
            {
                if (e.name == name)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first element with that name, or null when none matches; HasElement makes
        /// the same test.
        /// </summary>
        public Element this[string key]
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
        public ByteBuffer GetBuffer()
        {
            int size = 0;
            List<ByteBuffer> bufferList = new List<ByteBuffer>();

            foreach (Element e in elements)
            {
                ByteBuffer tmp = e.ToBytes();
                bufferList.Add(tmp);
                size += tmp.length;
            }

            // Worked layout: one element of 20 bytes gives size 20, a prefix of 24 (the count
            // field plus the elements) and a 28-byte buffer. An empty pack is 8 bytes, with prefix
            // 4 and count 0.
            ByteBuffer ret = new ByteBuffer((size + 8));
            ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(size + 4)), 4);
            ret.Add(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(elements.Count)), 4);

            foreach (ByteBuffer bb in bufferList)
            {
                ret.Add(bb.buffer, bb.length);
            }
            return ret;
        }
        public void AddElement(Element e)
        {
            elements.Add(e);
        }
        /// <summary>
        /// Expects the bytes with the length prefix included, which is how Connection.SendPack
        /// passes them.
        /// </summary>
        public void FromBytes(byte[] buffer, int length)
        {
            ByteBuffer buf = new ByteBuffer(length);
            buf.Add(buffer, length);
            // Add leaves pos at the end, so it is set back to 0 to read from the start.
            buf.pos = 0;
            // The stated length is read only to move past it; parsing follows the counts.
            int byteLength = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buf.Read(4), 0));
            int numElements = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buf.Read(4), 0));
            // A negative count throws here. A count too large for the data throws from
            // ByteBuffer.Read once the bytes run out.
            if (numElements < 0)
            {
                throw new ArgumentOutOfRangeException("buffer");
            }

            for (int i = 0; i < numElements; i++)
            {
                // Each name carries one counted byte beyond its text, which ReadString(true)
                // drops.
                string elementName = buf.ReadString(true);
                Value.ValueType elementType = (Value.ValueType)IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buf.Read(4), 0));
                Element currentElement = new Element(elementName, elementType);
               

                int values = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buf.Read(4), 0));
                if (values < 0)
                {
                    throw new ArgumentOutOfRangeException("buffer");
                }

                for (int j = 0; j < values; j++)
                {
                    // Each value is read according to its element's type, since values carry no
                    // tag of their own.
                    if (elementType == Value.ValueType.Int)
                    {
                        Value val = new Value(IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buf.Read(4), 0)));
                        currentElement.AddValue(val);
                    }
                    else if (elementType == Value.ValueType.Int64)
                    {
                        Value val = new Value(IPAddress.HostToNetworkOrder(BitConverter.ToInt64(buf.Read(8), 0)));
                        currentElement.AddValue(val);
                    }
                    else if (elementType == Value.ValueType.String)
                    {
                        Value val = new Value(buf.ReadString(), false);
                        currentElement.AddValue(val);
                    }
                    else if (elementType == Value.ValueType.UnicodeString)
                    {
                        // Written Unicode strings end in a null that is counted in their length,
                        // so nulls are removed after decoding.
                        Value val = new Value(buf.ReadString().Replace("\0", ""), true);
                        currentElement.AddValue(val);
                    }
                    else if (elementType == Value.ValueType.Data)
                    {
                        // Data values carry their own 4-byte length before the bytes.
                        int size = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buf.Read(4), 0));

                        Value val = new Value(buf.Read(size));
                        currentElement.AddValue(val);
                    }
                }

                elements.Add(currentElement);
            }
        }
    }
}
