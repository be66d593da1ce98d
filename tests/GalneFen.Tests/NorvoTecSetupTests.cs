/*
 * Drives NorvoTec's copy of the SoftEther Connection against FakeManagementPort, building replies
 * with GarteDex's Pack. The tests cover finding or creating the virtual adapter, an account name
 * outside ASCII, and a reply cut off partway through.
 */
extern alias GarteDex;
extern alias NorvoTec;

using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using NorvoTec::SoftEther;
using Xunit;
using Reply = GarteDex::SoftEther.Pack;
using ReplyElement = GarteDex::SoftEther.Element;

namespace GalneFen.Tests
{
    /// <summary>
    /// NorvoTec's copy of the library, through the calls its first-run setup makes.
    /// </summary>
    public class NorvoTecSetupTests
    {
        [Fact]
        public void SetupCreatesTheAdapterUntilGetObjectFindsIt()
        {
            // created flips on CreateVlan; lookups before it get an error element and return null,
            // and lookups after it get the adapter's DeviceName.
            bool created = false;
            using (var port = new FakeManagementPort(r =>
            {
                Reply reply = new Reply();
                if (r["function_name"].HasString("CreateVlan"))
                {
                    created = true;
                }
                else if (created)
                {
                    reply.AddElement(new ReplyElement("DeviceName", "VPN", false));
                }
                else
                {
                    reply.AddElement(new ReplyElement("error", 1));
                }
                return reply;
            }))
            {
                Connection conn = new Connection("127.0.0.1", port.Port);
                // This lookup is request 0; its error reply makes GetObject return null.
                Assert.Null(conn.GetObject("Vlan", "DeviceName", new Value("VPN")));
                Assert.True(conn.CreateAdapter("VPN"));
                Pack vlan = conn.GetObject("Vlan", "DeviceName", new Value("VPN"));

                Assert.Equal("VPN", vlan["DeviceName"].values[0].stringValue);
                // CreateAdapter's request is index 1, right after the failed lookup.
                Assert.True(port.Requests[1]["function_name"].HasString("CreateVlan"));
                Assert.True(port.Requests[1]["DeviceName"].HasString("VPN"));
            }
        }

        [Fact]
        public void AccountGoesOutWithItsUnicodeNameAndPort()
        {
            using (var port = new FakeManagementPort(r => new Reply()))
            {
                Connection conn = new Connection("127.0.0.1", port.Port);
                // "Zürich" checks that the account name reaches the port with its non-ASCII letter
                // intact.
                Assert.True(conn.CreateAccount("Zürich", "vpn.example", 992, "DEFAULT", "user", "pass", "VPN"));

                Assert.Equal("Zürich", port.Requests[0]["AccountName"].values[0].stringValue);
                Assert.Equal(992, port.Requests[0]["Port"].values[0].intValue);
            }
        }

        [Fact]
        public void ReplyCutShortGivesSocketException()
        {
            using (var port = new FakeManagementPort(r => new Reply()))
            {
                // CutAfter 6 sends the 4-byte length prefix and 2 body bytes, then closes, so the
                // reply never completes.
                port.CutAfter = 6;
                Connection conn = new Connection("127.0.0.1", port.Port);
                // Running the call on a task lets Wait(5000) bound it; Wait wraps the failure in
                // an AggregateException whose inner exception is checked.
                Task call = Task.Run(() => conn.CreateAdapter("VPN"));
                AggregateException e = Assert.Throws<AggregateException>(() => call.Wait(5000));
                Assert.IsType<SocketException>(e.InnerException);
            }
        }
    }
}
