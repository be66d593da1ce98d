/*
 * Talks to a management service over one TCP connection, using the Pack format. The constructor
 * connects at once, writes a fixed 24-byte preamble, and reads a 4-byte status that decides
 * loggedIn. Each request method builds a Pack whose function_name element names the call, sends it
 * through SendPack and gets the reply Pack back. GetObject and SetObject check for an error
 * element whose first value is 1, and the other bool methods return true only for an empty reply.
 * Socket failures reach the caller as SocketException.
 */
using System;
using System.Net;
using System.Net.Sockets;


namespace SoftEther
{
    public class Connection
    {
        TcpClient client;
        NetworkStream stream;
        /// <summary>
        /// Set only by Connect, from the reply to the preamble; callers read it after construction.
        /// </summary>
        public bool loggedIn = false;
        string hostname;
        int port;
        /// <summary>
        /// Connects inside the constructor, so an unreachable host throws SocketException from new.
        /// A refused login does not throw and shows only in loggedIn.
        /// </summary>
        public Connection(string hostname, int port = 9930)
        {
            this.hostname = hostname;
            this.port = port;
            Connect();
        }
        void Connect()
        {
            try
            {
                client = new TcpClient(hostname, port);
            } catch (SocketException)
            {
                loggedIn = false;
                throw;
            }

            stream = client.GetStream();
            // A fixed 24-byte preamble sent before any Pack; the loop below reads the reply to it.
            stream.Write(new byte[] {
               0, 0, 0, 1, 0xF9, 0x6C, 0xEA, 0x19, 0x8A, 0xD1, 0xDD, 
               0x56, 0x17, 0xAC, 0x08, 0x4A, 0x3D, 0x92, 0xC6, 0x10,
               0x77, 0x08, 0xC0, 0xEF
            }, 0, 24);

            byte[] tmp = new byte[4];
            // The reply is a 4-byte big-endian status, read until all four bytes are in. Only 0
            // sets loggedIn; any other value, or a peer that closes first, leaves it false
            // without throwing.
            int got = 0, n;
            while (got < 4 && (n = stream.Read(tmp, got, 4 - got)) > 0)
            {
                got += n;
            }
            if (got == 4 && IPAddress.HostToNetworkOrder(BitConverter.ToInt32(tmp, 0)) == 0)
            {
                loggedIn = true;
            }
        }

        public void Close()
        {
            client.Close();
        }
        /// <summary>
        /// The lock keeps each request together with its reply when several threads share the
        /// connection. The reply is framed like Pack.GetBuffer output: a 4-byte big-endian length,
        /// then that many bytes. For example, a prefix of 24 is followed by 24 bytes, making a
        /// 28-byte buffer that goes to the Pack parser whole, prefix included.
        /// </summary>
        public Pack SendPack(Pack p)
        {
            lock (client)
            {
                if (stream == null)
                {
                    return null;
                }
                stream.Write(p.GetBuffer().buffer, 0, p.GetBuffer().length);
                byte[] tmp = new byte[4];
                // The prefix may arrive split across reads, so it is read until all four bytes
                // are in.
                int sz = 0, n;
                while (sz < 4 && (n = stream.Read(tmp, sz, 4 - sz)) > 0)
                {
                    sz += n;
                }
                // A zero-byte read before that means the peer closed the connection.
                if (sz < 4)
                {
                    throw new SocketException();
                }
                int length = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(tmp, 0));
                // The upper bound keeps length + 4 from overflowing when it sizes the buffer
                // below.
                if (length < 0 || length > int.MaxValue - 4)
                {
                    throw new SocketException();
                }
                byte[] tmp2 = new byte[length];
                ByteBuffer bb = new ByteBuffer(length + 4);
                bb.Add(tmp, 4);
                Console.WriteLine("LENGTH: " + length);
                // tmp2 is scratch space, filled from offset 0 on every read. Add copies only the
                // sz bytes just received, so the pieces land in order after the prefix.
                for (int total = 0; total < length; )
                {
                    sz = stream.Read(tmp2, 0, length - total);
                    if (sz <= 0)
                    {
                        throw new SocketException();
                    }
                    total += sz;
                    Console.WriteLine("ADDING BYTES: " + sz);
                    bb.Add(tmp2, sz);
                }

                return new Pack(bb.buffer, bb.length);
            }
        }
        /// <summary>
        /// Sends CreateAccount with the given fields. The account name goes as a Unicode string and
        /// the other strings as plain strings. Returns true only when the reply pack is empty.
        /// </summary>
        public bool CreateAccount(string name, string hostname, int port, string hubname, string username, string password, string adaptername)
        {
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "CreateAccount", false));
                p.AddElement(new Element("AccountName", name, true));
                p.AddElement(new Element("AdditionalConnectionInterval", 1));
                p.AddElement(new Element("AuthType", 2));
                p.AddElement(new Element("DeviceName", adaptername, false));
                p.AddElement(new Element("HideNicInfoWindow", 1));
                p.AddElement(new Element("HideStatusWindow", 1));
                p.AddElement(new Element("Hostname", hostname, false));
                p.AddElement(new Element("Port", port));
                p.AddElement(new Element("HubName", hubname, false));
                p.AddElement(new Element("MaxConnection", 1));
                p.AddElement(new Element("NumRetry", -1));
                p.AddElement(new Element("RetryInterval", 15));
                p.AddElement(new Element("UseEncrypt", 1));
                p.AddElement(new Element("Username", username, false));
                p.AddElement(new Element("PlainPassword", password, false));
                p.AddElement(new Element("NoRoutingTracking", 1));
                Pack ret = SendPack(p);
                return (ret.elements.Count == 0);
            } catch (SocketException)
            {
                throw;
            }
        }
        /// <summary>
        /// Sends the same elements as CreateAccount under the function_name SetAccount. A field
        /// added to one of the two methods is not sent by the other.
        /// </summary>
        public bool ChangeAccount(string name, string hostname, int port, string hubname, string username, string password, string adaptername)
        {
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "SetAccount", false));
                p.AddElement(new Element("AccountName", name, true));
                p.AddElement(new Element("AdditionalConnectionInterval", 1));
                p.AddElement(new Element("AuthType", 2));
                p.AddElement(new Element("DeviceName", adaptername, false));
                p.AddElement(new Element("HideNicInfoWindow", 1));
                p.AddElement(new Element("HideStatusWindow", 1));
                p.AddElement(new Element("Hostname", hostname, false));
                p.AddElement(new Element("Port", port));
                p.AddElement(new Element("HubName", hubname, false));
                p.AddElement(new Element("MaxConnection", 1));
                p.AddElement(new Element("NumRetry", -1));
                p.AddElement(new Element("RetryInterval", 15));
                p.AddElement(new Element("UseEncrypt", 1));
                p.AddElement(new Element("Username", username, false));
                p.AddElement(new Element("PlainPassword", password, false));
                p.AddElement(new Element("NoRoutingTracking", 1));
                Pack ret = SendPack(p);
                return (ret.elements.Count == 0);
            }
            catch (SocketException)
            {
                throw;
            }
        }
        /// <summary>
        /// Returns the reply pack as received, without reading anything from it.
        /// </summary>
        public Pack GetAccountStatus(string name)
        {
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "GetAccountStatus", false));
                p.AddElement(new Element("AccountName", name, true));
                Pack ret = SendPack(p);
                return ret;
            }
            catch (SocketException)
            {
                throw;
            }
        }
        /// <summary>
        /// Sends CreateVlan with the device name and returns true only on an empty reply.
        /// </summary>
        public bool CreateAdapter(string name)
        {
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "CreateVlan", false));
                p.AddElement(new Element("DeviceName", name, false));
                Pack ret = SendPack(p);
                return (ret.elements.Count == 0);
            }
            catch (SocketException)
            {
                throw;
            }
        }
        /// <summary>
        /// Sends Connect for the named account and returns true only on an empty reply;
        /// DisconnectAccount below does the same with Disconnect.
        /// </summary>
        public bool ConnectAccount(string name)
        {
            try {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "Connect", false));
                p.AddElement(new Element("AccountName", name, true));
                Pack ret = SendPack(p);
                return ret.elements.Count == 0;
            } catch (SocketException)
            {
                throw;
            }
        }
        public bool DisconnectAccount(string name)
        {
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "Disconnect", false));
                p.AddElement(new Element("AccountName", name, true));
                Pack ret = SendPack(p);
                return ret.elements.Count == 0;
            } catch (SocketException)
            {
                throw;
            }
        }
        /// <summary>
        /// Calls "Get" + otype with one key element; for example, otype "Account" sends GetAccount.
        /// An error element whose first value is the integer 1 gives null. Any other reply,
        /// including other error values, is returned unchanged.
        /// </summary>
        public Pack GetObject(string otype, string keyname, Value keyvalue)
        {
            try {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "Get" + otype, false));
                p.AddElement(new Element(keyname, keyvalue));
                Pack ret = SendPack(p);
                if (ret.HasElement("error") && ret["error"].values[0].intValue == 1)
                {
                    return null;
                }
                return ret;
            }
            catch (SocketException)
            {
                throw;
            }
        }
        /// <summary>
        /// Works on a copy so the caller's pack doesn't gain a function_name element, which is
        /// appended after p's elements. The copy shares its Value objects with p. Only an error
        /// value of 1 counts as failure.
        /// </summary>
        public bool SetObject(string otype, Pack p)
        {
            try
            {
                Pack p2 = new Pack(p);
                p2.AddElement(new Element("function_name", "Set" + otype, false));
                    Pack ret = SendPack(p2);
                if (ret.HasElement("error") && ret["error"].values[0].intValue == 1)
                {
                    return false;
                }
                return true;
            } catch (SocketException)
            {
                throw;
            }
        }
    }
}
