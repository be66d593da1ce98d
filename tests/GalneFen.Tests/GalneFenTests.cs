/*
 * Runs GalneFen's Settings and its SoftEther Connection against FakeManagementPort. The extern
 * aliases pick GalneFen's copy of the library to send requests, and GarteDex's Pack to build the
 * fake replies and read what arrived.
 */
extern alias GalneFen;
extern alias GarteDex;

using System;
using Microsoft.Win32;
using Xunit;
using Connection = GalneFen::SoftEther.Connection;
using Pack = GalneFen::SoftEther.Pack;
using Reply = GarteDex::SoftEther.Pack;
using ReplyElement = GarteDex::SoftEther.Element;
using Settings = GalneFen::GalneFen.Settings;

namespace GalneFen.Tests
{
    /// <summary>
    /// The app's settings (Mono keeps HKCU in files) and its copy of the SoftEther library,
    /// through the calls that DoConnect and the status watcher make.
    /// </summary>
    public class GalneFenTests
    {
        [Fact]
        public void SettingsReadTrueOnlyFromTrueAndGiveDefaultsWhenNothingIsStored()
        {
            // A fresh GUID-based value name has nothing stored yet, so the first reads fall back
            // to false or the given defaults.
            string name = "test" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.False(Settings.getBool(name));
                Assert.Equal(1194, Settings.getInt(name, 1194));
                Assert.Equal("udp", Settings.getString(name, "udp"));

                Settings.setBool(name, true);
                Assert.True(Settings.getBool(name));
                // The lowercase text "true" reads as false, so getBool accepts only what setBool
                // writes, not any spelling of true.
                Settings.setString(name, "true");
                Assert.False(Settings.getBool(name));
                Settings.setInt(name, 992);
                Assert.Equal(992, Settings.getInt(name, 443));
            }
            finally
            {
                // The finally runs even when an assertion fails; passing false to DeleteValue
                // means a missing value raises no error.
                Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true).DeleteValue(name, false);
            }
        }

        [Fact]
        public void ConnectCallsSetTheAccountConnectItAndReadItsStatus()
        {
            // GetAccountStatus gets Active 1 and Connected 0, an account still connecting. Every
            // other call gets an empty reply, which the asserts below show the calls count as
            // success.
            using (var port = new FakeManagementPort(r =>
            {
                Reply reply = new Reply();
                if (r["function_name"].HasString("GetAccountStatus"))
                {
                    reply.AddElement(new ReplyElement("Active", 1));
                    reply.AddElement(new ReplyElement("Connected", 0));
                }
                return reply;
            }))
            {
                Connection conn = new Connection("127.0.0.1", port.Port);
                // With both trailing flags true, the asserts below expect NoRoutingTracking 1 and
                // NoUdpAcceleration 0 in the request.
                Assert.True(conn.ChangeAccount("galnefen", "vpn.example", 992, "DEFAULT", "someone", "secret", "VPN", true, true));
                Assert.True(conn.ConnectAccount("galnefen"));
                Pack status = conn.GetAccountStatus("galnefen");

                Assert.Equal(1, status["Active"].values[0].intValue);
                Assert.Equal(0, status["Connected"].values[0].intValue);
                // Requests keeps arrival order: 0 SetAccount, 1 Connect, 2 GetAccountStatus, 3 the
                // CreateAccount request.
                var set = port.Requests[0];
                Assert.True(set["function_name"].HasString("SetAccount"));
                Assert.Equal("galnefen", set["AccountName"].values[0].stringValue);
                // The hostname goes out with "/tcp" appended to the server name.
                Assert.True(set["Hostname"].HasString("vpn.example/tcp"));
                Assert.Equal(992, set["Port"].values[0].intValue);
                Assert.Equal(1, set["NoRoutingTracking"].values[0].intValue);
                Assert.Equal(0, set["NoUdpAcceleration"].values[0].intValue);
                Assert.True(port.Requests[1]["function_name"].HasString("Connect"));

                Assert.True(conn.CreateAccount("galnefen", "vpn.example", 992, "DEFAULT", "someone", "secret", "VPN", true));
                Assert.Equal(992, port.Requests[3]["Port"].values[0].intValue);
            }
        }
    }
}
