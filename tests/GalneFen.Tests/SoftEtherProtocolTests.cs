/*
 * Checks the byte layout of SoftEther Pack serialization and the Connection client against
 * FakeManagementPort, a local port built from a reply function and, optionally, a login status.
 * FakeManagementPort records the greeting bytes and each request Pack in order and answers each
 * request with the Pack its function returns. BigEndian reads the 32-bit network-order integers of
 * the wire format, and Reply builds a Pack from elements in the given order.
 */
extern alias GarteDex;

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarteDex::SoftEther;
using Xunit;

namespace GalneFen.Tests
{
    /// <summary>
    /// The SoftEther client protocol, on the helper's (GarteDex) copy of the library.
    /// </summary>
    public class SoftEtherProtocolTests
    {
        static int BigEndian(byte[] b, int offset)
        {
            // BitConverter reads in host order and NetworkToHostOrder swaps it on little-endian
            // hosts, so bytes 00 00 00 06 read as 6.
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(b, offset));
        }

        static Pack Reply(params Element[] elements)
        {
            Pack p = new Pack();
            foreach (Element e in elements)
            {
                p.AddElement(e);
            }
            return p;
        }

        [Fact]
        public void PackRoundTripKeepsEveryValueType()
        {
            Pack p = Reply(
                new Element("Port", 443),
                new Element("Traffic", 1L << 40),
                new Element("Hostname", "vpn.example", false),
                new Element("AccountName", "galnefen", true),
                new Element("HubName", "Zürich", true),
                new Element("Cert", new byte[] { 1, 0, 255 }));
            ByteBuffer bb = p.GetBuffer();
            // The buffer array can be longer than the data written, so only the first length bytes
            // are the message.
            byte[] wire = bb.buffer.Take(bb.length).ToArray();

            // The first integer is the length of everything after it; the second is the element
            // count, 6 here.
            Assert.Equal(wire.Length - 4, BigEndian(wire, 0));
            Assert.Equal(6, BigEndian(wire, 4));
            // A name goes out with its length plus one, then only its own bytes.
            Assert.Equal(5, BigEndian(wire, 8));
            Assert.Equal("Port", Encoding.ASCII.GetString(wire, 12, 4));
            Assert.Equal((int)Value.ValueType.Int, BigEndian(wire, 16));
            // A Unicode string counts and sends its trailing NUL.
            ByteBuffer account = new Element("AccountName", "galnefen", true).ToBytes();
            // The offset skips the name length (4), the 11 bytes of "AccountName" and two more
            // integers (8); 9 is the 8 characters plus the NUL.
            Assert.Equal(9, BigEndian(account.buffer, 4 + 11 + 8));
            Assert.Equal(0, account.buffer[account.length - 1]);
            // and goes out as UTF-8.
            ByteBuffer hub = new Element("HubName", "Zürich", true).ToBytes();
            // "Zürich" is 6 characters but 7 UTF-8 bytes because ü takes two; adding the NUL gives
            // 8.
            Assert.Equal(8, BigEndian(hub.buffer, 4 + 7 + 8));
            Assert.Equal(Encoding.UTF8.GetBytes("Zürich"), hub.buffer.Skip(4 + 7 + 12).Take(7).ToArray());

            // Parsing keeps element order and the Unicode type of the strings sent as Unicode.
            Pack back = new Pack(wire, wire.Length);
            Assert.Equal(new[] { "Port", "Traffic", "Hostname", "AccountName", "HubName", "Cert" }, back.elements.Select(e => e.name));
            Assert.Equal(443, back["Port"].values[0].intValue);
            Assert.Equal(1L << 40, back["Traffic"].values[0].int64Value);
            Assert.Equal("vpn.example", back["Hostname"].values[0].stringValue);
            Assert.Equal(Value.ValueType.UnicodeString, back["AccountName"].values[0].type);
            Assert.Equal("galnefen", back["AccountName"].values[0].stringValue);
            Assert.Equal("Zürich", back["HubName"].values[0].stringValue);
            Assert.Equal(new byte[] { 1, 0, 255 }, back["Cert"].values[0].dataValue);
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void ConnectSendsTheGreetingAndLogsInOnlyOnZero(int status, bool loggedIn)
        {
            // The port answers the login with status; only 0 leaves the connection logged in.
            using (var port = new FakeManagementPort(r => Reply(), status))
            {
                Connection c = new Connection("127.0.0.1", port.Port);
                Assert.Equal(loggedIn, c.loggedIn);
                c.Close();
                Assert.Equal(new byte[] {
                    0, 0, 0, 1, 0xF9, 0x6C, 0xEA, 0x19, 0x8A, 0xD1, 0xDD, 0x56,
                    0x17, 0xAC, 0x08, 0x4A, 0x3D, 0x92, 0xC6, 0x10, 0x77, 0x08, 0xC0, 0xEF }, port.Greeting);
            }
        }

        [Fact]
        public void ReplyInPiecesIsReassembled()
        {
            using (var port = new FakeManagementPort(r => Reply(new Element("Connected", 1), new Element("ServerName", "vpn.example", false))))
            {
                // Replies go out in 5-byte writes, so the client must keep reading until a whole
                // Pack has arrived.
                port.PieceSize = 5;
                Pack status = new Connection("127.0.0.1", port.Port).GetAccountStatus("galnefen");
                Assert.Equal(1, status["Connected"].values[0].intValue);
                Assert.Equal("vpn.example", status["ServerName"].values[0].stringValue);
                Assert.Equal("GetAccountStatus", port.Requests[0]["function_name"].values[0].stringValue);
            }
        }

        [Fact]
        public void AccountCallsAreTrueOnAnEmptyReplyAndFalseOnAnError()
        {
            // Only a request whose function_name passes HasString("Connect") gets error 30; the
            // assertions show CreateAccount and ChangeAccount receiving an empty reply.
            using (var port = new FakeManagementPort(r => r["function_name"].HasString("Connect") ? Reply(new Element("error", 30)) : Reply()))
            {
                Connection c = new Connection("127.0.0.1", port.Port);
                Assert.True(c.CreateAccount("galnefen", "vpn.example", 992, "DEFAULT", "user", "pass", "VPN"));
                Assert.False(c.ConnectAccount("galnefen"));
                Assert.True(c.ChangeAccount("galnefen", "vpn.example", 5555, "DEFAULT", "user", "pass", "VPN"));
                Assert.Equal(992, port.Requests[0]["Port"].values[0].intValue);
                Assert.Equal("galnefen", port.Requests[1]["AccountName"].values[0].stringValue);
                Assert.Equal(5555, port.Requests[2]["Port"].values[0].intValue);
            }
        }

        [Fact]
        public void GetObjectIsNullOnlyOnErrorOne()
        {
            int calls = 0;
            // The counter makes the first reply error 1 and the second error 2, so only the first
            // GetObject returns null.
            using (var port = new FakeManagementPort(r => Reply(new Element("error", ++calls))))
            {
                Connection c = new Connection("127.0.0.1", port.Port);
                Assert.Null(c.GetObject("Vlan", "DeviceName", new Value("VPN")));
                Assert.NotNull(c.GetObject("Vlan", "DeviceName", new Value("VPN")));
                // GetObject prefixes the object kind with Get to form the function name.
                Assert.Equal("GetVlan", port.Requests[0]["function_name"].values[0].stringValue);
            }
        }

        [Fact]
        public void PeerClosingGivesSocketException()
        {
            // The handler returns no reply, and DisconnectAccount surfaces the closed peer as a
            // SocketException.
            using (var port = new FakeManagementPort(r => null))
            {
                Connection c = new Connection("127.0.0.1", port.Port);
                Assert.Throws<SocketException>(() => c.DisconnectAccount("galnefen"));
            }
        }
    }
}
