/*
 * Exercises GarteDex's OpenVPN wrapper and the helper's TAP repair without a real VPN. Each test
 * points the ProgramFiles(x86) environment variable at a fresh GUID-named temporary tree and
 * writes shell scripts where the executables are expected. It then watches the files those scripts
 * and the wrapper leave behind. The first test also answers the management connection on a
 * loopback listener. WaitFor and ReadShared let assertions poll files that another process may
 * still hold open, and every test deletes its tree in finally.
 */
extern alias GarteDex;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using GarteDex::GarteDex;
using Microsoft.Win32;
using Xunit;

namespace GalneFen.Tests
{
    /// <summary>
    /// GarteDex's OpenVPN process control under Mono (MONO_IOMAP=all maps its backslash paths),
    /// with ProgramFiles(x86) pointing at a temporary folder and a shell script standing in for
    /// openvpn_vpnc.exe (and for tapinstall.exe). The script never prints "Initialization
    /// Sequence Completed", whose routes need WMI.
    /// </summary>
    public class OpenVpnTests
    {
        /// <summary>
        /// Polls up to 200 times with 50 ms sleeps, about 10 seconds in all, then asserts once more
        /// so that a timeout fails the test instead of letting it continue.
        /// </summary>
        static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        /// <summary>
        /// FileShare.ReadWrite lets the log be read while the wrapper still has it open for
        /// writing; an IOException becomes an empty string, so a Contains check inside WaitFor just
        /// retries.
        /// </summary>
        static string ReadShared(string path)
        {
            try
            {
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                return "";
            }
        }

        [Fact]
        public void ConnectRunsAndLogsOpenVpnAndDisconnectSignalsIt()
        {
            string root = Path.Combine(Path.GetTempPath(), "galnefen-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "GalneFen");
            string exe = Path.Combine(dir, "openvpn", "openvpn_vpnc.exe");
            string status = Path.Combine(dir, "status");
            string log = Path.Combine(dir, "openvpn.log");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            // The script echoes its second argument and copies the file named by its fourth into
            // dir/auth; per the command line checked below, $2 is the config path and $4 the
            // credentials file. It then touches started, loops until stop exists, and prints
            // stopped.
            File.WriteAllText(exe, "#!/bin/sh\necho \"config $2\"\ncp \"$4\" '" + dir + "/auth'\ntouch '" + dir + "/started'\n"
                + "while [ ! -f '" + dir + "/stop' ]; do sleep 0.05; done\necho stopped\n");
            // Without the execute bit the script could not be started as a process.
            Process.Start("chmod", "+x " + exe).WaitForExit();
            // Pre-existing log content, which must end up in openvpn.log.last once connect starts
            // a new log.
            File.WriteAllText(log, "earlier run\r\n");
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", root);

            // Port 3854 is the management port the wrapper passes on the command line, so this
            // listener receives its disconnect command.
            TcpListener management = new TcpListener(IPAddress.Loopback, 3854);
            management.Start();
            string received = "";
            Thread openvpnSide = new Thread(() =>
            {
                using (TcpClient c = management.AcceptTcpClient())
                {
                    NetworkStream ns = c.GetStream();
                    byte[] buf = new byte[256];
                    // Reads accumulate until the whole SIGTERM command has arrived, since it may
                    // come in several pieces.
                    while (!received.Contains("signal SIGTERM\n"))
                    {
                        received += Encoding.ASCII.GetString(buf, 0, ns.Read(buf, 0, buf.Length));
                    }
                    // After answering, creating stop lets the script leave its loop and print
                    // stopped, so the process exits only after the signal.
                    byte[] answer = Encoding.ASCII.GetBytes("SUCCESS: signal SIGTERM thrown\r\n");
                    ns.Write(answer, 0, answer.Length);
                    File.WriteAllText(Path.Combine(dir, "stop"), "");
                }
            });
            openvpnSide.Start();

            try
            {
                OpenVPN ovpn = new OpenVPN(exe);
                string config = Path.Combine(dir, "my config.ovpn");
                // The config path contains a space and is passed already quoted; the command-line
                // assertion shows it is forwarded unchanged.
                ovpn.setup("\"" + config + "\"", "someone", "secret");
                ovpn.connect();
                Assert.Equal("Connecting 0", File.ReadAllText(status));
                // Waiting for started makes disconnect act on a running process.
                WaitFor(() => File.Exists(Path.Combine(dir, "started")));

                ovpn.disconnect();
                // A successful join proves the SIGTERM command reached the listener within 10
                // seconds.
                Assert.True(openvpnSide.Join(10000));
                WaitFor(() => File.ReadAllText(status) == "Disconnected 0");
                WaitFor(() => ReadShared(log).Contains("stopped"));

                // The first log line is the command line and the second the script's first output,
                // separated by CRLF.
                string[] lines = ReadShared(log).Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.StartsWith("--config \"" + config + "\" --auth-user-pass \"", lines[0]);
                Assert.EndsWith("\" --management 127.0.0.1 3854", lines[0]);
                Assert.Equal("config " + config, lines[1]);
                Assert.Equal("someone\r\nsecret", File.ReadAllText(Path.Combine(dir, "auth")));
                // The credentials file is gone once OpenVPN has exited.
                string auth = lines[0].Split('"')[3];
                WaitFor(() => !File.Exists(auth));
                Assert.Equal("earlier run\r\n", File.ReadAllText(log + ".last"));
                Assert.Equal(OpenVPN.Status.Disconnected, ovpn.getStatus());
            }
            finally
            {
                // Creating stop here also ends a script still looping after a failed assertion,
                // before the tree is deleted.
                management.Stop();
                File.WriteAllText(Path.Combine(dir, "stop"), "");
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void DisconnectAfterOpenVpnFailedToStartEndsDisconnected()
        {
            string root = Path.Combine(Path.GetTempPath(), "galnefen-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(root, "GalneFen", "openvpn.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", root);
            try
            {
                // No file exists at this path, so starting OpenVPN fails.
                OpenVPN ovpn = new OpenVPN(Path.Combine(root, "missing", "openvpn_vpnc.exe"));
                ovpn.setup(Path.Combine(root, "galnefen.ovpn"), "someone", "secret");
                ovpn.connect();
                // The failed run has ended once its log is closed.
                WaitFor(() =>
                {
                    try
                    {
                        // An exclusive open succeeds only after the wrapper has released the log.
                        File.Open(log, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
                        return true;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                });

                ovpn.disconnect();
                // Disconnect with no running process still leaves the status Disconnected.
                Assert.Equal(OpenVPN.Status.Disconnected, ovpn.getStatus());
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void FixTapSkipsKeysWithoutDriverDescAndInstallsTheDriver()
        {
            // The helper's constructor needs WMI, so fixTAP runs on an uninitialized helper.
            string root = Path.Combine(Path.GetTempPath(), "galnefen-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "GalneFen", "openvpn");
            string tapinstall = Path.Combine(dir, "tapinstall.exe");
            Directory.CreateDirectory(dir);
            File.WriteAllText(tapinstall, "#!/bin/sh\necho \"$@\" > '" + dir + "/installed'\n");
            Process.Start("chmod", "+x " + tapinstall).WaitForExit();
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", root);

            // One subkey gets a DriverDesc naming a non-TAP adapter and Properties gets no
            // DriverDesc, the case fixTAP must skip without failing.
            string classKey = @"SYSTEM\ControlSet001\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";
            Registry.LocalMachine.CreateSubKey(classKey + @"\0000").SetValue("DriverDesc", "Some Ethernet Adapter");
            Registry.LocalMachine.CreateSubKey(classKey + @"\Properties");
            // GetUninitializedObject skips the constructor; SuppressFinalize keeps a finalizer
            // from running on an object whose fields were never set.
            GalneFenHelper helper = (GalneFenHelper)FormatterServices.GetUninitializedObject(typeof(GalneFenHelper));
            GC.SuppressFinalize(helper);
            try
            {
                // fixTAP is a private instance method, so it is found and called through
                // reflection.
                typeof(GalneFenHelper).GetMethod("fixTAP", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(helper, null);
                // The expected arguments keep the helper's backslash path; Trim drops the newline
                // from echo.
                Assert.Equal("install " + root + @"\GalneFen\openvpn\OemVista.inf tap0901", File.ReadAllText(Path.Combine(dir, "installed")).Trim());
            }
            finally
            {
                // Removing the class key keeps these entries from leaking into later runs.
                Registry.LocalMachine.DeleteSubKeyTree(classKey);
                Directory.Delete(root, true);
            }
        }
    }
}
