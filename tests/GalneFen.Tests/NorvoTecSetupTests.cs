extern alias GarteDex;
extern alias NorvoTec;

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
                Assert.Null(conn.GetObject("Vlan", "DeviceName", new Value("VPN")));
                Assert.True(conn.CreateAdapter("VPN"));
                Pack vlan = conn.GetObject("Vlan", "DeviceName", new Value("VPN"));

                Assert.Equal("VPN", vlan["DeviceName"].values[0].stringValue);
                Assert.True(port.Requests[1]["function_name"].HasString("CreateVlan"));
                Assert.True(port.Requests[1]["DeviceName"].HasString("VPN"));
            }
        }
    }
}
