/*
 * Keeps an ordered list of elements that serialises to a big-endian stream: a size word, an
 * element count, then each element's bytes. GetBuffer builds that stream for sending, and
 * FromBytes parses a received one back into Elements and Values. Both must match the layout
 * written by Element.ToBytes and Value.ToBytes. The indexer and HasElement search by name and take
 * the first match.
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
        /// Copies the element list and each value list, but the Value objects themselves stay
        /// shared with the source pack.
        /// </summary>
        public Pack(Pack c)
        {
            elements = new List<Element>();

            foreach (Element e in c.elements)
            {
                Element n = new Element(e.name, e.type);

                foreach (Value v in e.values)
                {
                    n.AddValue(v);
                }

                elements.Add(n);
            }
        }
        public Pack( byte[] b, int l )
        {
            elements = new List<Element>();
            FromBytes( b, l );
        }

        public override string ToString()
        {
            if( elements.Count == 0 )
                return "EMPTY";

            string buf = "";
            foreach( Element e in elements )
            {
                buf += e.ToString() + "\r\n";
            }
            return buf;
        }

        public bool HasElement(string name)
        {
            foreach(Element e in elements)
            {
                if (e.name == name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the first element with that name, or null when none matches, which is why callers
        /// test HasElement first.
        /// </summary>
        public Element this[string key]
        {
            get
            {
                foreach (Element e in elements)
                {
                    if ( e.name == key )
                        return e;
                }
                return null;
            }
        }


        public ByteBuffer GetBuffer()
        {
            int total = 0;
            List<ByteBuffer> fields = new List<ByteBuffer>();
            foreach( Element e in this.elements )
            {
                ByteBuffer b = e.ToBytes();
                fields.Add(b);
                total += b.length;
            }

            // The size word counts the element-count word and all element bytes but not itself.
            // Two 20-byte elements give total 40, a size word of 44 and a 48-byte buffer.
            ByteBuffer o = new ByteBuffer( total+8 );
            o.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( total + 4 ) ), 4 );
            o.Add( BitConverter.GetBytes( System.Net.IPAddress.HostToNetworkOrder( this.elements.Count ) ), 4 );
            foreach( ByteBuffer b in fields )
            {
                o.Add( b.buffer, b.length );
            }

            return o;
        }

        public void AddElement( Element e )
        {
            this.elements.Add( e );
        }

        /// <summary>
        /// The data is copied into a new ByteBuffer and pos is rewound, because Add leaves the
        /// cursor at the end. A read past the data throws ArgumentOutOfRangeException from
        /// ByteBuffer.Read.
        /// </summary>
        public void FromBytes( byte[] buffer, int length )
        {
            ByteBuffer b = new ByteBuffer( length );
            b.Add( buffer, length );
            b.pos = 0;

            int size = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( b.Read( 4 ), 0 ) );
			int count = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( b.Read( 4 ), 0 ) );

            for (int i = 0; i < count; i++)
            {
                string name = b.ReadString(true);
                Value.ValueType type = (Value.ValueType)IPAddress.HostToNetworkOrder( BitConverter.ToInt32( b.Read( 4 ), 0 ) );
                int vcount = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( b.Read( 4 ), 0 ) );

                Element e = new Element( name, type );

                // Each value is decoded by the element's type, in the layout Value.ToBytes writes.
                // Int and Int64 have no length prefix, and the other types are preceded by their
                // own 4-byte length.
                for( int x = 0; x < vcount; x++ )
                {
                    if( type == Value.ValueType.Int )
                    {
                        Value v = new Value( IPAddress.HostToNetworkOrder( BitConverter.ToInt32( b.Read( 4 ), 0 ) ) );
                        e.AddValue( v );
                    }
                    else if( type == Value.ValueType.Int64 )
                    {
                        Value v = new Value( IPAddress.HostToNetworkOrder( BitConverter.ToInt64( b.Read( 8 ), 0 ) ) );
                        e.AddValue( v );
                    }
                    else if( type == Value.ValueType.String )
                    {
                        Value v = new Value( b.ReadString(), false );
                        e.AddValue( v );
                    }
                    else if( type == Value.ValueType.UnicodeString )
                    {
                        // The stored length includes the trailing NUL, which is read in full and
                        // then stripped from the text.
                        Value v = new Value( b.ReadString().Replace("\0",""), true );
                        e.AddValue( v );
                    }
                    else if( type == Value.ValueType.Data )
                    {
                        int len = IPAddress.HostToNetworkOrder( BitConverter.ToInt32( b.Read( 4 ), 0 ) );
                        Value v = new Value( b.Read(len) );
                        e.AddValue( v );
                    }
                }

                this.elements.Add( e );

            }
        }

    }
}
