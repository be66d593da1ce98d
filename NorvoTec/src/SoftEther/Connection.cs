/*
 * Client for a length-prefixed request and reply protocol over TCP. The constructor connects,
 * sends a fixed 24-byte greeting and reads a 4-byte status. Each operation builds a Pack whose
 * function_name element selects the remote call, then sends it through SendPack, which writes it
 * and parses exactly one reply Pack. The create, change, connect, disconnect and adapter calls
 * count a reply with no elements as success, while GetObject and SetObject inspect only an error
 * element equal to 1. SendPack locks on the TcpClient, so concurrent callers cannot interleave
 * their request and reply bytes.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace SoftEther
{
    public class Connection
    {

        /// <summary>
        /// Public, and also the lock object in SendPack.
        /// </summary>
        public TcpClient client;
        NetworkStream stream;
        /// <summary>
        /// Set only by Connect; no method here reads it before sending.
        /// </summary>
        public bool loggedIn = false;
        String hostname;
        int port;
        /// <summary>
        /// Connecting happens inside the constructor, so a failure to reach the port surfaces as a
        /// SocketException from new.
        /// </summary>
        public Connection(String hostname, int port = 9930)
        {

            this.hostname = hostname;
            this.port = port;
            Connect();
        }

        /// <summary>
        /// The TcpClient constructor connects synchronously. On SocketException, loggedIn is
        /// cleared and the same exception is rethrown for the caller's retry loop.
        /// </summary>
        void Connect()
        {
            try
            {
                client = new TcpClient(this.hostname, this.port);
            }
            catch(SocketException)
            {
                loggedIn = false;
                throw;
            }
            stream = client.GetStream();
            
            // The greeting is written in one call, before any Pack is sent.
            stream.Write(new byte[] { 0, 0, 0, 1, 249, 108, 234, 25, 138, 209, 221, 86,
                23, 172, 8, 74, 61, 146, 198, 16, 119, 8, 192, 239 }, 0, 24);
            byte[] buffer = new byte[4];
            int got = 0, n;
            // Reads until 4 status bytes arrive or Read returns 0 because the peer closed.
            // HostToNetworkOrder reverses bytes on a little-endian host, so it also decodes
            // big-endian: bytes 0,0,0,0 give status 0 and set loggedIn. A short read or a nonzero
            // status leaves loggedIn false without throwing.
            while (got < 4 && (n = stream.Read(buffer, got, 4 - got)) > 0)
            {
                got += n;
            }

            if(got == 4 && IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buffer,0)) == 0)
            {
                loggedIn = true;
            }
        }

        /// <summary>
        /// The 4-byte prefix is copied into bb ahead of the body because Pack.FromBytes reads that
        /// length as its first field. For example, a prefix 0,0,0,16 gives length 16, and 20 bytes
        /// go to the parser.
        /// </summary>
        public Pack SendPack(Pack p)
        {
            lock (client)
            {
                if (stream == null) return null;
                stream.Write(p.GetBuffer().buffer, 0, p.GetBuffer().length);

                byte[] buffer = new byte[4];
                // The prefix may arrive split across reads, so it is read until all four bytes are
                // in.
                int total = 0, n;
                while (total < 4 && (n = stream.Read(buffer, total, 4 - total)) > 0)
                {
                    total += n;
                }
                // A zero-byte read before that means the peer closed the stream. It is raised as a
                // SocketException so the callers' handlers see it.
                if(total < 4)
                {
                    throw new SocketException();
                }
                // A length of 0 skips the read loop and parses just the prefix; a negative length
                // makes the array allocation throw.
                int length = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buffer, 0));
                byte[] replyBuffer = new byte[length];

                ByteBuffer bb = new ByteBuffer(length + 4);
                bb.Add(buffer, 4);
                Console.WriteLine("LENGTH: " + length);
                int pos = 0;
                while (pos < length)
                {

                    // Every read lands at the start of replyBuffer and is appended to bb at once,
                    // so reusing the array loses nothing. Asking for at most length - pos bytes
                    // keeps the read from running past this reply.
                    total = stream.Read(replyBuffer, 0, length - pos);
                    // A zero-byte read means the peer closed before the whole reply arrived.
                    if (total == 0)
                    {
                        throw new SocketException();
                    }
                    pos += total;
                    Console.WriteLine("ADDING BYTES: " + total);
                    bb.Add(replyBuffer, total);
                }
                return new Pack(bb.buffer, bb.length);

            }
        }

        /// <summary>
        /// An empty reply counts as success. AccountName goes out as a Unicode string, so lookups
        /// must use the same type.
        /// </summary>
        public bool CreateAccount(String name, String hostname, int port, String hubname, String username, String password, String adaptername)
        {
            
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "CreateAccount"));
                // Only AccountName is Unicode. Hostname, HubName, DeviceName, Username and
                // PlainPassword go out as ASCII strings, where Encoding.ASCII turns non-ASCII
                // characters into '?'.
                p.AddElement(new Element("AccountName", name, true));
                p.AddElement(new Element("AdditionalConnectionInterval", 1));
                p.AddElement(new Element("AuthType", 2));
                p.AddElement(new Element("DeviceName", adaptername));
                p.AddElement(new Element("HideNicInfoWindow", 1));
                p.AddElement(new Element("HideStatusWindow", 1));
                p.AddElement(new Element("Hostname", hostname));
                p.AddElement(new Element("Port", port));
                p.AddElement(new Element("HubName", hubname));
                p.AddElement(new Element("MaxConnection", 1));
                p.AddElement(new Element("NumRetry", -1));
                p.AddElement(new Element("RetryInterval", 15));
                p.AddElement(new Element("UseEncrypt", 1));
                p.AddElement(new Element("Username", username));
                p.AddElement(new Element("PlainPassword", password));
                Pack ret = SendPack(p);
                // Any element in the reply, for example an error, makes the result false, and the
                // reply itself is discarded.
                return ret.elements.Count == 0;
            }
            catch (SocketException)
            {
                throw;
            }            
        }

        /// <summary>
        /// Sends the same fields as CreateAccount under SetAccount.
        /// </summary>
        public bool ChangeAccount(String name, String hostname, int port, String hubname, String username, String password, String adaptername)
        {

            try
            {
                Pack p = new Pack();
                // Only the function name differs from CreateAccount, so a field changed in one
                // method is not changed in the other.
                p.AddElement(new Element("function_name", "SetAccount"));
                p.AddElement(new Element("AccountName", name, true));
                p.AddElement(new Element("AdditionalConnectionInterval", 1));
                p.AddElement(new Element("AuthType", 2));
                p.AddElement(new Element("DeviceName", adaptername));
                p.AddElement(new Element("HideNicInfoWindow", 1));
                p.AddElement(new Element("HideStatusWindow", 1));
                p.AddElement(new Element("Hostname", hostname));
                p.AddElement(new Element("Port", port));
                p.AddElement(new Element("HubName", hubname));
                p.AddElement(new Element("MaxConnection", 1));
                p.AddElement(new Element("NumRetry", -1));
                p.AddElement(new Element("RetryInterval", 15));
                p.AddElement(new Element("UseEncrypt", 1));
                p.AddElement(new Element("Username", username));
                p.AddElement(new Element("PlainPassword", password));
                Pack ret = SendPack(p);
                return ret.elements.Count == 0;
            }
            catch (SocketException)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the raw reply without looking for an error element, so callers must inspect it
        /// themselves.
        /// </summary>
        public Pack GetAccountStatus(String name)
        {
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "GetAccountStatus"));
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
        /// The adapter name is sent as a plain string, the same value type MainWindow uses when it
        /// looks up Vlan by DeviceName.
        /// </summary>
        public bool CreateAdapter(String name)
        {
            
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "CreateVlan"));
                p.AddElement(new Element("DeviceName", name));
                Pack ret = SendPack(p);
                return ret.elements.Count == 0;
            }
            catch (SocketException)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the reply has no elements.
        /// </summary>
        public bool ConnectAccount(String name)
        {
            
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "Connect"));
                p.AddElement(new Element("AccountName", name, true));
                Pack ret = SendPack(p);
                return ret.elements.Count == 0;
            }
            catch (SocketException)
            {
                throw;
            }
        }

        /// <summary>
        /// Same success rule as ConnectAccount.
        /// </summary>
        public bool DisconnectAccount(String name)
        {
            
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "Disconnect"));
                p.AddElement(new Element("AccountName", name, true));
                Pack ret = SendPack(p);
                return ret.elements.Count == 0;
            }
            catch (SocketException)
            {
                throw;
            }
        }

        /// <summary>
        /// The call name is Get followed by otype, so Vlan gives GetVlan, and it carries one key
        /// element whose wire type comes from keyvalue. Only error value 1 becomes null. Any other
        /// error code, or no error at all, returns the reply Pack.
        /// </summary>
        public Pack GetObject(String otype, String keyname, Value keyvalue)
        {
            
            try
            {
                Pack p = new Pack();
                p.AddElement(new Element("function_name", "Get" + otype));
                p.AddElement(new Element(keyname, keyvalue));
                Pack ret = SendPack(p);
                if (ret.HasElement("error"))
                {
                    if (ret["error"].values[0].intValue == 1)
                    {
                        return null;
                    }
                }
                return ret;
            }
            catch (SocketException)
            {
                throw;
            }
        }

        /// <summary>
        /// Works on a copy, so the caller's pack does not gain a function_name element. The result
        /// is false only for error value 1, and true for any other reply, including other error
        /// codes.
        /// </summary>
        public bool SetObject(String otype, Pack p)
        {

            try
            {
                Pack p2 = new Pack(p);
                p2.AddElement(new Element("function_name", "Set" + otype));
                Pack ret = SendPack(p2);
                if (ret.HasElement("error"))
                {
                    if (ret["error"].values[0].intValue == 1)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (SocketException)
            {
                throw;
            }
        }

    }
}
