/*
 * Runs as a Windows service that makes privileged network changes for the galnefen.exe client. It
 * reads one text command per named-pipe connection, acts on it and replies. The commands turn
 * default routes off on physical adapters, pin host routes, point DNS at the VPN adapter's
 * servers, drive an OpenVPN wrapper and install a TAP adapter. Each route or DNS change keeps its
 * undo data in memory and leaves a marker file in the install folder, so restoreRoutes and
 * restoreDNS can reverse it on request, at service start or stop, or when a five-second timer
 * finds the client gone. Most work runs netsh and reads its text output, alongside WMI adapter
 * queries.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Management;
using System.Timers;
using System.IO.Pipes;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace GarteDex
{
    /// <summary>
    /// The constructor starts both the poll timer and the pipe thread, so both are running as soon
    /// as the object exists, before OnStart is called.
    /// </summary>
    public class GalneFenHelper : ServiceBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(GalneFenHelper));
        /// <summary>
        /// Runs IPCProc for the life of the service; started in the constructor and ended by the
        /// wake-up connection made in OnStop.
        /// </summary>
        private Thread ipcThread;
        /// <summary>
        /// Fires every 5000 ms on a pool thread to call ProcessCheck, alongside the pipe thread,
        /// which is why the route methods are synchronized on the instance.
        /// </summary>
        private System.Timers.Timer processTimer;
        private bool dnsReplaced = false;
        private bool routesRemoved = false;
        /// <summary>
        /// Points at the server instance IPCProc is currently waiting on; OnStop disposes it after
        /// waking that thread.
        /// </summary>
        private NamedPipeServerStream namedPipeServer;
        /// <summary>
        /// Set only by OnStop; IPCProc checks it right after each connection, so the wake-up
        /// connection ends the loop instead of being served as a command.
        /// </summary>
        private bool shuttingDown = false;
        /// <summary>
        /// Wrapper driven by the ovpn_status, ovpn_setup, ovpn_connect and ovpn_disconnect pipe
        /// commands.
        /// </summary>
        private OpenVPN ovpn;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Appends the line to a debug file in the public users folder and echoes it to the
        /// console; a failed file write is swallowed so logging does not interrupt the command
        /// being handled.
        /// </summary>
        public void dbg(string s)
        {
            try
            {
                File.AppendAllText(@"C:\Users\Public\galnefen_helper_debug.log", s + "\r\n");
            }
            catch (Exception)
            {
                // Nothing
            }
            Console.WriteLine(s);
        }

        /// <summary>
        /// IPv4 DNS lists saved by applyDNS before the VPN's servers are applied, keyed by
        /// interface index; filled only for adapters whose flag in originalIsDHCP is false.
        /// </summary>
        private Dictionary<uint, string[]> originalDNS = new Dictionary<uint, string[]>();
        /// <summary>
        /// True when the adapter's DNS came from DHCP, in which case restore switches it back to
        /// DHCP instead of setting a list. applyDNS writes the IPv4 and IPv6 flags for the same
        /// indexes together.
        /// </summary>
        private Dictionary<uint, bool> originalIsDHCP = new Dictionary<uint, bool>();
        /// <summary>
        /// IPv6 counterpart of originalDNS, read from netsh output by GetDNS6.
        /// </summary>
        private Dictionary<uint, string[]> originalDNS6 = new Dictionary<uint, string[]>();
        private Dictionary<uint, bool> originalIsDHCP6 = new Dictionary<uint, bool>();
        /// <summary>
        /// Undo commands, as netsh arguments, that restoreRoutes replays: re-adding deleted default
        /// routes and deleting added host or split routes.
        /// </summary>
        private List<string> staticRouteCmds = new List<string>();
        /// <summary>
        /// Redo commands that ReClearRoutes replays to apply the same deletions and host routes
        /// again; restoreRoutes empties it together with staticRouteCmds.
        /// </summary>
        private List<string> staticRouteOrigCmds = new List<string>();

        /// <summary>
        /// Taken from the optional second word of clear_routes commands and used by ProcessCheck as
        /// the key for kill-switch settings; empty means none has been received.
        /// </summary>
        private string lastSid = "";

        /// <summary>
        /// Win32 call that gives the process id of the client that opened the pipe; IPCProc uses it
        /// to check the caller's executable.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        public GalneFenHelper()
        {
            // The log4net configuration is loaded before the first log call, and ServiceName is
            // set after InitializeComponent, which would otherwise leave it as Service1.
            log4net.Config.XmlConfigurator.Configure();
            log.Debug("GalneFenHelper() instantiated");
            InitializeComponent();
            dbg("----------------------------------------------------------------------");
            ServiceName = "GalneFenHelper";
            EventLog.Source = ServiceName;
            EventLog.Log = "Application";

            // AutoReset keeps the 5-second poll repeating until the process ends.
            processTimer = new System.Timers.Timer(5000);
            processTimer.Elapsed += ProcessTimer_Elapsed;
            processTimer.AutoReset = true;
            processTimer.Enabled = true;
            
            ipcThread = new Thread(IPCProc);
            ipcThread.Start();

            // The wrapper is given the openvpn_vpnc.exe path under the install folder.
            ovpn = new OpenVPN(ProgramFilesDir() + "\\GalneFen\\openvpn\\openvpn_vpnc.exe");

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection networkInstances = networkAdapterConfig.GetInstances();

            Console.WriteLine("*** Setting metric");
            // Gives each SoftEther or TAP adapter interface metric 1, so routes through it are
            // preferred over those of adapters with higher metrics. Adapters are matched by their
            // WMI Description, the same test used throughout this class.
            foreach (ManagementObject instance in networkInstances)
            {
                uint ifIndex = (uint)instance.Properties["InterfaceIndex"].Value;
                if ((string)instance.Properties["Description"].Value == "VPN Client Adapter - VPN" || ((string)instance.Properties["Description"].Value).StartsWith("TAP-Windows Adapter V9"))
                {
                    execOutput(@"netsh", @"interface ipv4 set interface " + ifIndex + " metric=1");
                }
            }
        }

        private static string ProgramFilesDir()
        {
            // Returns the 32-bit Program Files folder whenever Windows is 64-bit: either the
            // process is 64-bit (pointer size 8), or it is 32-bit under WOW64, where
            // PROCESSOR_ARCHITEW6432 is set. All install-folder paths, including the marker files,
            // are built from this.
            if ((IntPtr.Size == 8 || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        protected override void OnStart(string[] args)
        {
            log.Debug("OnStart()");
            // restoreRoutes runs unconditionally and re-enables default routes on every physical
            // adapter; restoreDNS returns at once unless dns.last exists. staticRouteCmds is empty
            // in a new process, so default routes deleted in an earlier run are not re-added here.
            restoreRoutes();
            restoreDNS();
        }

        void ProcessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ProcessCheck();
        }

        protected override void OnStop()
        {
            log.Debug("OnStop()");
            // Must be set before the wake-up connection below, or IPCProc would try to serve that
            // connection as a command.
            shuttingDown = true;
            restoreRoutes();
            restoreDNS();
            // Wakes the pipe thread while its pipe is still there; it sees shuttingDown and leaves
            // its loop.
            using (var pipeClient = new NamedPipeClientStream("galnefen-pipe"))
            {
                // Waits at most 100 ms for the server end to accept.
                pipeClient.Connect(100);
            }
            namedPipeServer.Dispose();
            namedPipeServer = null;
        }

        public void ProcessCheck()
        {
            // Runs on each timer tick and only acts when no process named galnefen is running.
            try
            {
                int count = Process.GetProcessesByName("galnefen").Length;
                if (count == 0)
                {
                    // route.rem means default routes are currently cleared; the SoftEther account
                    // named galnefen is then dropped through the local management endpoint on port
                    // 9930.
                    if (wereRoutesRemoved())
                    {
                        SoftEther.Connection c = new SoftEther.Connection("127.0.0.1", 9930);
                        if (c == null)
                        {
                            return;
                        }
                        c.DisconnectAccount("galnefen");

                        // With the kill switch on for lastSid, only the activated flag is stored
                        // and the default routes stay removed; otherwise they are restored.
                        // lastSid is checked first, so Settings is never queried with an empty
                        // key.
                        if (lastSid != "" && Settings.getBool(lastSid, "killSwitchEnabled"))
                        {
                            Settings.setBool(lastSid, "killSwitchActivated", true);
                        }
                        else
                        {
                            restoreRoutes();
                        }
                    }
                    // DNS is restored whenever dns.last exists, whether or not the kill switch is
                    // on.
                    if (wasDNSReplaced())
                    {
                        restoreDNS();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is written to the event log, and the next tick tries again.
                EventLog.WriteEntry(e.Message);
            }
        }

        public void IPCProc()
        {
            // Serves one command per connection: create the pipe, wait, check the caller, read one
            // message, act, reply, dispose, and loop. With a single allowed instance, only one
            // client is served at a time. An exception in any step is logged and the loop
            // continues with a new pipe.
            log.Debug("IPCProc() started");
            bool continueDoingLoop = true;
            PipeSecurity securitySettings = new PipeSecurity();

            // Grants read/write to the World SID, resolved to its account name, so processes of
            // any user can open the pipe; the process check below limits who is served.
            var ntAccount = new SecurityIdentifier(WellKnownSidType.WorldSid, null)
                .Translate(typeof(NTAccount));

            securitySettings.AddAccessRule(
                new PipeAccessRule(ntAccount, PipeAccessRights.ReadWrite, AccessControlType.Allow)
            );

            while (continueDoingLoop)
            {
                try
                {

                    // Message mode lets ProcessSingleReceivedMessage read until IsMessageComplete;
                    // the 255-byte in and out buffer sizes are requested from the system.
                    using (namedPipeServer = new NamedPipeServerStream(
                        "galnefen-pipe",
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Message,
                        PipeOptions.None,
                        255, 255,
                        securitySettings
                        ))
                    {
                        namedPipeServer.WaitForConnection();
                        dbg("*** GOT CONNECTION");
                        // break leaves the while loop, not just the using block, so the wake-up
                        // connection from OnStop ends the thread.
                        if (shuttingDown) break;
                        // Anyone may open the pipe, but only the installed app is served.
                        uint clientPid;
                        // The client's main module path must equal galnefen.exe under the install
                        // folder, compared case-insensitively. If the PID lookup fails, the
                        // connection is dropped without a reply; if GetProcessById throws, the
                        // catch below logs it and the loop goes on.
                        if (!GetNamedPipeClientProcessId(namedPipeServer.SafePipeHandle, out clientPid)
                            || !String.Equals(Process.GetProcessById((int)clientPid).MainModule.FileName, ProgramFilesDir() + "\\GalneFen\\galnefen.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            dbg("M: Refused a client that is not galnefen.exe");
                            continue;
                        }
                        // The request is decoded as UTF-16 text, while every reply below is UTF-8.
                        String data = ProcessSingleReceivedMessage(namedPipeServer);
                        dbg("DATA: " + data);
                        // Words are split on single spaces and args[0] is the command name. A
                        // command not listed below gets no reply, and the client is disconnected
                        // when the pipe is disposed.
                        String[] args = data.Split(' ');
                        dbg("M: Got command: " + args[0]);
                        // The optional second word becomes lastSid. Each handler replies with the
                        // four bytes of done only after its work has finished, so the client can
                        // wait on the reply.
                        if (args[0] == "clear_routes")
                        {
                            if (args.Length > 1)
                            {
                                lastSid = args[1];
                            }
                            clearRoutes(false);
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        // Same as clear_routes, except that clearRoutes(true) skips deleting
                        // default routes and adding the split routes and only disables default
                        // routes on the physical adapters.
                        if (args[0] == "clear_routes_ovpn")
                        {
                            if (args.Length > 1)
                            {
                                lastSid = args[1];
                            }
                            clearRoutes(true);
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "reclear_routes")
                        {
                            // Replays the recorded deletions and host routes without recording
                            // anything new.
                            ReClearRoutes();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "restore_routes")
                        {
                            restoreRoutes();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "apply_dns")
                        {
                            applyDNS();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "restore_dns")
                        {
                            restoreDNS();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "add_route")
                        {
                            // A missing or empty address is ignored but still answered with done.
                            if (args.Length > 1 && args[1] != "")
                            {
                                addRouteForIP(args[1]);
                            }
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "ovpn_status")
                        {
                            // The status text is sent using its character count as the byte count,
                            // which equals its UTF-8 length for ASCII text.
                            string s = ovpn.getStatus().ToString();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes(s), 0, s.Length);
                        }
                        else if (args[0] == "ovpn_setup")
                        {
                            // The last two words are username and password, so neither may contain
                            // a space. Every word between the command and them is rejoined with
                            // single spaces as the config path. Example: ovpn_setup C:\My
                            // Configs\a.ovpn user1 pw gives path C:\My Configs\a.ovpn, user user1,
                            // password pw.
                            string username = args[args.Length - 2];
                            string password = args[args.Length - 1];
                            string configPath = "";
                            for (int i = 1; i < args.Length - 2; i++)
                            {
                                if (configPath != "")
                                {
                                    configPath += " ";
                                }
                                configPath += args[i];
                            }
                            ovpn.setup(configPath, username, password);
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "ovpn_connect")
                        {
                            ovpn.connect();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "ovpn_disconnect")
                        {
                            ovpn.disconnect();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        else if (args[0] == "fix_tap")
                        {
                            // Ensures a TAP adapter with the expected connection name exists
                            // before OpenVPN uses it.
                            fixTAP();
                            namedPipeServer.Write(Encoding.UTF8.GetBytes("done"), 0, 4);
                        }
                        dbg("M: Finished command: " + args[0]);
                    }
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry("*** EXC *** " + e.Message);
                    dbg("M: EXC: " + e.Message + " " + e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Ensures a TAP-Windows V9 adapter named GalneFen OpenVPN Adapter exists. It first scans
        /// each adapter-class subkey; if any TAP adapter's Connection key already has that name,
        /// nothing else happens. Otherwise it installs the driver from the install folder with
        /// tapinstall, rescans, and renames the Connection of the last TAP subkey found.
        /// </summary>
        private void fixTAP()
        {
            bool foundTAP = false;
            var topLevelKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}", true);
            if (topLevelKey != null)
            {
                foreach (String keyName in topLevelKey.GetSubKeyNames())
                {
                    try
                    {
                        Console.WriteLine("Checking key " + keyName);
                        var key = topLevelKey.OpenSubKey(keyName);
                        // DriverDesc may be missing, so null is turned into an empty string before
                        // StartsWith.
                        if (((string)key.GetValue("DriverDesc") ?? "").StartsWith("TAP-Windows Adapter V9"))
                        {
                            String instanceId = (String)key.GetValue("NetCfgInstanceId");
                            // The ?. makes a missing Connection key compare as null, which is not
                            // a match.
                            if ((String)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + instanceId + @"\Connection", true)?.GetValue("Name") == "GalneFen OpenVPN Adapter")
                            {
                                foundTAP = true;
                            }
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                        // Ignore read security exceptions, just means we don't have rights to this key
                    }
                }
            }
            else
            {
                Console.WriteLine("Could not open registry");
            }

            if (!foundTAP)
            {
                String drvDir = ProgramFilesDir() + "\\GalneFen\\openvpn\\";
                // tapinstall's standard output is printed to the console; its exit status is not
                // read.
                Console.WriteLine(execOutput(drvDir + "tapinstall.exe", "install \"" + drvDir + "OemVista.inf\" tap0901"));

                topLevelKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}", true);
                if (topLevelKey != null)
                {
                    Microsoft.Win32.RegistryKey drvKey = null;
                    foreach (String keyName in topLevelKey.GetSubKeyNames())
                    {
                        try
                        {
                            Console.WriteLine("Checking key " + keyName);
                            var key = topLevelKey.OpenSubKey(keyName);
                            // Later matches overwrite drvKey, so the subkey renamed is the last
                            // TAP subkey in enumeration order.
                            if (((string)key.GetValue("DriverDesc") ?? "").StartsWith("TAP-Windows Adapter V9"))
                            {
                                drvKey = key;
                            }
                        }
                        catch (System.Security.SecurityException)
                        {
                            // Ignore read security exceptions, just means we don't have rights to this key
                        }
                    }
                    if (drvKey != null)
                    {
                        Console.WriteLine("FOUND DRIVER!");
                        String instanceId = (String)drvKey.GetValue("NetCfgInstanceId");
                        Microsoft.Win32.RegistryKey connKey = null;
                        // Windows adds the new adapter's Connection key shortly after the install.
                        for (int i = 0; connKey == null && i < 20; i++)
                        {
                            // Polls up to 20 times, 250 ms apart, about 5 seconds in all; if the
                            // key never appears, the rename is skipped without an error.
                            connKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + instanceId + @"\Connection", true);
                            if (connKey == null) Thread.Sleep(250);
                        }
                        if (connKey != null)
                        {
                            Console.WriteLine(connKey.GetValue("Name"));
                            connKey.SetValue("Name", "GalneFen OpenVPN Adapter");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Could not open registry");
                }
            }
        }
        private static string ProcessSingleReceivedMessage(NamedPipeServerStream namedPipeServer)
        {
            // Reads chunks of up to 4096 bytes until the pipe reports the message complete, and
            // decodes each whole buffer as UTF-16, unused zero bytes included. Those zeros become
            // NUL characters, which are turned into newlines and trimmed. Example: apply_dns
            // arrives as 18 bytes, so the 4096-byte buffer decodes to 9 letters plus 2039 NULs,
            // and the result is apply_dns.
            StringBuilder messageBuilder = new StringBuilder();
            string messageChunk = string.Empty;
            byte[] messageBuffer = new byte[4096];

            do
            {
                Console.WriteLine("Receiving data...");
                namedPipeServer.Read(messageBuffer, 0, messageBuffer.Length);
                Console.WriteLine("Got data.");
                messageChunk = Encoding.Unicode.GetString(messageBuffer);
                messageBuilder.Append(messageChunk);
                // A fresh buffer each round keeps bytes from a longer earlier chunk out of a
                // shorter later one.
                messageBuffer = new byte[messageBuffer.Length];
            }
            while (!namedPipeServer.IsMessageComplete);
            Console.WriteLine("*** GOT ALL DATA");
            return messageBuilder.ToString().Replace('\0', '\n').Trim();
        }


        private bool wasDNSReplaced()
        {
            // dns.last also acts as the flag that DNS is currently replaced: applyDNS creates it
            // and restoreDNS deletes it.
            return File.Exists(ProgramFilesDir()+"\\GalneFen\\dns.last");
        }

        private bool wereRoutesRemoved()
        {
            // route.rem is an empty marker written by clearRoutes and deleted by restoreRoutes, so
            // the cleared state survives a service restart.
            return File.Exists(ProgramFilesDir() + "\\GalneFen\\route.rem");
        }

        private void applyDNS()
        {
            // Points every physical adapter that has DNS servers at the VPN adapter's servers. The
            // first pass takes the list from a SoftEther or TAP adapter; if several have one, the
            // last in WMI order wins. The second pass saves each adapter's original settings,
            // applies the list through WMI and clears static IPv6 DNS with netsh. The saved state
            // is then written to dns.last and dns6.last.
            dbg("*** applyDNS()");
            String[] newDNS = new String[0];
            
            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection networkInstances = networkAdapterConfig.GetInstances();

            // Clearing only when no snapshot is on disk means a repeated call keeps the first
            // originals instead of saving the VPN's own servers as originals.
            if (!wasDNSReplaced()) {
                originalDNS.Clear();
                originalIsDHCP.Clear();
                originalDNS6.Clear();
                originalIsDHCP6.Clear();
            }
            foreach (ManagementObject instance in networkInstances)
            {
                if ((string)instance.Properties["Description"].Value == "VPN Client Adapter - VPN" || ((string)instance.Properties["Description"].Value).StartsWith("TAP-Windows Adapter V9"))
                {
                    if (instance.Properties["DNSServerSearchOrder"] != null
                        && (string[])instance.Properties["DNSServerSearchOrder"].Value != null
                            && ((string[])instance.Properties["DNSServerSearchOrder"].Value).Count() > 0)
                    {
                        newDNS = (string[])instance.Properties["DNSServerSearchOrder"].Value;
                        dbg("*** newDNS = " + newDNS);
                    }
                }
            }
            dbg("*** Looping through adapters");
            foreach (ManagementObject instance in networkInstances)
            {
                uint ifIndex = (uint)instance.Properties["InterfaceIndex"].Value;
                dbg("*** desc: " + (string)instance.Properties["Description"].Value);
                dbg("*** DNS order: " + instance["DNSServerSearchOrder"]);
                if (instance["DNSServerSearchOrder"] != null)
                {
                    dbg("*** DNS count: " + ((string[])instance.Properties["DNSServerSearchOrder"].Value).Count());
                }
                if ((string)instance.Properties["Description"].Value != "VPN Client Adapter - VPN" && !((string)instance.Properties["Description"].Value).StartsWith("TAP-Windows Adapter V9"))
                {
                    // Adapters without any DNS servers are neither changed nor recorded, so
                    // restoreDNS skips them as well.
                    if (instance["DNSServerSearchOrder"]!=null && ((string[])instance.Properties["DNSServerSearchOrder"].Value).Count() > 0)
                    {
                        if (!wasDNSReplaced())
                        {
                            // DHCP adapters only store a flag; their server list is not kept,
                            // because restore hands them back to DHCP.
                            if (isDHCP(ifIndex))
                            {
                                originalIsDHCP[ifIndex] = true;
                            }
                            else
                            {
                                originalIsDHCP[ifIndex] = false;
                                originalDNS[ifIndex] = (string[])instance.Properties["DNSServerSearchOrder"].Value;
                            }
                            if (isDHCP6(ifIndex))
                            {
                                originalIsDHCP6[ifIndex] = true;
                            }
                            else
                            {
                                originalIsDHCP6[ifIndex] = false;
                                originalDNS6[ifIndex] = GetDNS6(ifIndex);
                            }
                        }

                        ManagementBaseObject newDNSParam = instance.GetMethodParameters("SetDNSServerSearchOrder");
                        newDNSParam["DNSServerSearchOrder"] = newDNS;
                        int returnValue = int.Parse(instance.InvokeMethod("SetDNSServerSearchOrder", newDNSParam, null)["returnvalue"].ToString());
                        dbg("Setting DNS for " + (string)instance.Properties["Description"].Value + " - result: " + returnValue);
                        // Removes static IPv6 DNS servers so queries do not reach the adapter's
                        // own IPv6 servers.
                        execOutput(@"netsh", "interface ipv6 set dnsservers " + ifIndex + " static none");
                    }
                }
            }
            String dnsLast = "";
            foreach (uint ifIndex in originalIsDHCP.Keys)
            {
                if (dnsLast != "") dnsLast += ",";
                dnsLast += ifIndex + "=";
                if (originalIsDHCP[ifIndex])
                {
                    dnsLast += "dhcp";
                }
                else
                {
                    dnsLast += String.Join(":", originalDNS[ifIndex]);
                }
            }
            // IPv6 lists use dashes because the addresses contain colons. Example:
            // 7=2001:db8::1-2001:db8::2.
            String dns6Last = "";
            foreach (uint ifIndex in originalIsDHCP6.Keys)
            {
                if (dns6Last != "") dns6Last += ",";
                dns6Last += ifIndex + "=";
                if (originalIsDHCP6[ifIndex])
                {
                    dns6Last += "dhcp";
                }
                else
                {
                    dns6Last += String.Join("-", originalDNS6[ifIndex]);
                }
            }
            File.WriteAllText(ProgramFilesDir() + "\\GalneFen\\dns.last", dnsLast);
            File.WriteAllText(ProgramFilesDir() + "\\GalneFen\\dns6.last", dns6Last);
        }

        private void restoreDNS()
        {
            // Reverses applyDNS from the files rather than from memory, so it still works after a
            // service restart. Adapters listed in dns.last that no longer appear in WMI are
            // skipped. Both files are deleted at the end, which clears the replaced state.
            if (!wasDNSReplaced()) return;

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection networkInstances = networkAdapterConfig.GetInstances();

            String dnsLast = "";
            String dns6Last = "";
            if (File.Exists(ProgramFilesDir() + "\\GalneFen\\dns.last")) {
                dnsLast = File.ReadAllText(ProgramFilesDir() + "\\GalneFen\\dns.last");
            }
            if (File.Exists(ProgramFilesDir() + "\\GalneFen\\dns6.last"))
            {
                dns6Last = File.ReadAllText(ProgramFilesDir() + "\\GalneFen\\dns6.last");
            }
            originalDNS.Clear();
            originalIsDHCP.Clear();
            originalDNS6.Clear();
            originalIsDHCP6.Clear();
            if (dnsLast!="")
            {
                // Each entry is split on the equals sign, then its server list on colons; the
                // index must parse as an unsigned number.
                foreach (String line in dnsLast.Split(','))
                {
                    var parts = line.Split('=');
                    uint ifIndex = uint.Parse(parts[0]);
                    if (parts[1] == "dhcp")
                    {
                        originalIsDHCP[ifIndex] = true;
                    }
                    else
                    {
                        originalIsDHCP[ifIndex] = false;
                        originalDNS[ifIndex] = parts[1].Split(':');
                    }
                }
            }
            if (dns6Last != "")
            {
                // Same parsing as above, except that IPv6 server lists are split on dashes.
                foreach (String line in dns6Last.Split(','))
                {
                    var parts = line.Split('=');
                    uint ifIndex = uint.Parse(parts[0]);
                    if (parts[1] == "dhcp")
                    {
                        originalIsDHCP6[ifIndex] = true;
                    }
                    else
                    {
                        originalIsDHCP6[ifIndex] = false;
                        originalDNS6[ifIndex] = parts[1].Split('-');
                    }
                }
            }
            foreach (ManagementObject instance in networkInstances)
            {
                uint ifIndex = (uint)instance.Properties["InterfaceIndex"].Value;
                if (originalIsDHCP.ContainsKey(ifIndex))
                {
                    // DHCP adapters are switched back with netsh; static ones get their saved list
                    // through WMI.
                    if (dnsLast != "")
                    {
                        if (originalIsDHCP[ifIndex])
                        {
                            execOutput("netsh", "interface ip set dns " + ifIndex + " source=dhcp");
                        }
                        else
                        {
                            ManagementBaseObject newDNSParam = instance.GetMethodParameters("SetDNSServerSearchOrder");
                            newDNSParam["DNSServerSearchOrder"] = originalDNS[ifIndex];
                            instance.InvokeMethod("SetDNSServerSearchOrder", newDNSParam, null);
                        }
                    }

                    if (dns6Last != "")
                    {
                        // The IPv6 flag is looked up with an index taken from the IPv4 map, which
                        // holds because applyDNS records both flags for the same indexes together.
                        if (originalIsDHCP6[ifIndex])
                        {
                            execOutput("netsh", "interface ipv6 set dns " + ifIndex + " source=dhcp");
                        }
                        else
                        {
                            // Static IPv6 servers are reapplied in their saved order.
                            SetDNS6(ifIndex, originalDNS6[ifIndex]);
                        }
                    }
                }
            }
            originalDNS.Clear();
            originalIsDHCP.Clear();
            originalDNS6.Clear();
            originalIsDHCP6.Clear();
            if (File.Exists(ProgramFilesDir() + "\\GalneFen\\dns.last"))
            {
                File.Delete(ProgramFilesDir() + "\\GalneFen\\dns.last");
            }
            if (File.Exists(ProgramFilesDir() + "\\GalneFen\\dns6.last"))
            {
                File.Delete(ProgramFilesDir() + "\\GalneFen\\dns6.last");
            }
        }

        private bool isDHCP(uint ifIndex)
        {
            // Counts an interface as DHCP unless netsh lists statically configured servers; any
            // other output, including an error message, counts as DHCP.
            String outq = execOutput("netsh", "interface ip show dns " + ifIndex);
            if (outq.Contains("Statically Configured DNS Servers")) return false;
            return true;
        }
        private bool isDHCP6(uint ifIndex)
        {
            // Same test as isDHCP, applied to the IPv6 DNS settings.
            String outq = execOutput("netsh", "interface ipv6 show dns " + ifIndex);
            if (outq.Contains("Statically Configured DNS Servers")) return false;
            return true;
        }

        private string[] GetDNS6(uint ifIndex)
        {
            // Takes the text after the first colon of the first line that has one as the first
            // server, then adds each later line until one splits into exactly two colon parts,
            // which is taken as the next label. IPv6 addresses split into three or more parts, so
            // they pass. Example: a label line ending 2001:db8::1, then 2001:db8::2, then Register
            // with which suffix: Primary only yields both addresses.
            List<string> newDNS = new List<string>();
            String outq = execOutput("netsh", "interface ipv6 show dnsservers " + ifIndex);

            bool foundFirst = false;
            foreach (String l in outq.Split('\n'))
            {
                if (l.Contains(":") && !foundFirst)
                {
                    String first = l.Split(new[] { ':' }, 2)[1].Trim();
                    newDNS.Add(first);
                    foundFirst = true;
                    continue;
                }
                if (l.Split(':').Count() == 2 && foundFirst) break;
                if (foundFirst) newDNS.Add(l.Trim());
            }
            return newDNS.ToArray();
        }
        private void SetDNS6(uint ifIndex, string[] dns)
        {
            // Clears static IPv6 DNS first, then adds the servers with index 1, 2 and so on, so
            // the first saved server is again the preferred one.
            execOutput("netsh", "interface ipv6 set dnsservers " + ifIndex + " static none");
            int i = 1;
            foreach (string d in dns)
            {
                execOutput("netsh", "interface ipv6 add dnsservers " + ifIndex + " " + d + " index=" + i);
                i++;
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ReClearRoutes()
        {
            // Synchronized on the instance like the other route methods, so it never overlaps
            // clearRoutes, restoreRoutes or addRouteForIP.
            foreach (String c in staticRouteOrigCmds)
            {
                execOutput("netsh", c);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void restoreRoutes()
        {
            // Reverses clearRoutes and addRouteForIP: re-enables default routes for IPv4 and IPv6
            // on each physical adapter and replays the undo commands, running each netsh call on
            // its own thread.
            EventLog.WriteEntry("Restore routes 2");
            log.Debug("restoreRoutes()");
            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection networkInstances = networkAdapterConfig.GetInstances();
            EventLog.WriteEntry("Got config. About to loop");

            // The count starts at 1 for this method itself; each started thread adds one and
            // signals when done. The final Signal releases the initial count, so Wait returns only
            // after every thread has signalled.
            using (var finished = new CountdownEvent(1))
            {
                foreach (ManagementObject instance in networkInstances)
                {
                    uint ifIndex = (uint)instance.Properties["InterfaceIndex"].Value;
                    String desc = (String)instance.Properties["Description"].Value;
                    // SoftEther and TAP adapters are left as they are; only physical adapters get
                    // their default routes back.
                    if (desc != "VPN Client Adapter - VPN" && !desc.StartsWith("TAP-Windows Adapter V9"))
                    {
                        new Thread(() =>
                        {
                            try
                            {
                                execOutput("netsh", string.Format("int ipv4 set interface {0} ignoredefaultroutes=disabled store=active", ifIndex));
                            }
                            finally
                            {
                                finished.Signal();
                            }
                        }).Start();
                        finished.AddCount();

                        new Thread(() =>
                        {
                            try
                            {
                                execOutput("netsh", string.Format("int ipv6 set interface {0} ignoredefaultroutes=disabled store=active", ifIndex));
                            }
                            finally
                            {
                                finished.Signal();
                            }
                        }).Start();
                        finished.AddCount();
                    }
                }

                // cmd is the foreach variable, which C# 5 and later give a fresh copy per
                // iteration, so each thread runs its own command.
                foreach (String cmd in staticRouteCmds)
                {
                    new Thread(() =>
                    {
                        try
                        {
                            execOutput("netsh", cmd);
                        }
                        finally
                        {
                            finished.Signal();
                        }
                    }).Start();
                    finished.AddCount();
                }

                finished.Signal();
                finished.Wait();
            }

            // Both lists are emptied, so a later restore does not replay these commands again.
            staticRouteCmds.Clear();
            staticRouteOrigCmds.Clear();

            // File.Delete does not fail when the file is already gone.
            File.Delete(ProgramFilesDir() + "\\GalneFen\\route.rem");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void addRouteForIP(string ip)
        {
            // Adds a host route for one address through each physical adapter's default gateways
            // and records the add and delete commands. Traffic to that address then goes through
            // those adapters even after clearRoutes has made them ignore default routes. An
            // unparsable address returns without doing anything.
            log.Debug("addRouteForIP(" + ip + ")");
            IPAddress parsedIP;
            if (!IPAddress.TryParse(ip, out parsedIP))
            {
                return;
            }
            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection networkInstances = networkAdapterConfig.GetInstances();
            // metric counts up across every gateway of every physical adapter: the first gateway
            // found gets 0, the next 1, and so on.
            int metric = 0;
            foreach (ManagementObject instance in networkInstances)
            {
                String desc = (String)instance.Properties["Description"].Value;
                uint ifIndex = (uint)instance.Properties["InterfaceIndex"].Value;
                if (desc != "VPN Client Adapter - VPN" && !desc.StartsWith("TAP-Windows Adapter V9"))
                {
                    string[] routes = new string[] { };
                    if (instance.Properties["DefaultIPGateway"].Value != null)
                    {
                        routes = (string[])instance.Properties["DefaultIPGateway"].Value;
                    }
                    if (routes.Count() == 0)
                    {
                        // A single empty entry gives an adapter without a gateway an on-link route
                        // instead.
                        routes = new string[] { "" };
                    }
                    foreach (string route in routes)
                    {
                        string routeq = route;
                        if (routeq != "")
                        {
                            routeq = " " + routeq;
                        }
                        if (!ip.Contains(":"))
                        {
                            if (routeq.Contains(".") || routeq == "")
                            {
                                execOutput("netsh", String.Format("int ipv4 add route {0}/32 {1}{2} metric={3}", ip, ifIndex, routeq, metric));
                                staticRouteOrigCmds.Add(String.Format("int ipv4 add route {0}/32 {1}{2} metric={3}", ip, ifIndex, routeq, metric));
                                staticRouteCmds.Add(String.Format("int ipv4 del route {0}/32 {1}{2}", ip, ifIndex, routeq));
                            }
                        }
                        // IPv6 gateways and on-link adapters also get an IPv6 host route, so an
                        // IPv4 target is added as its NAT64 form as well.
                        if (routeq.Contains(":") || routeq == "")
                        {
                            if (ip.Contains(":"))
                            {
                                execOutput("netsh", String.Format("int ipv6 add route {0}/128 {1}{2} metric={3}", ip, ifIndex, routeq, metric));
                                staticRouteOrigCmds.Add(String.Format("int ipv6 add route {0}/128 {1}{2} metric={3}", ip, ifIndex, routeq, metric));
                                staticRouteCmds.Add(String.Format("int ipv6 del route {0}/128 {1}{2}", ip, ifIndex, routeq));
                            }
                            else
                            {
                                String[] sp = ip.Split('.');
                                String ipq = "64:ff9b::" + int.Parse(sp[0]).ToString("x2") + int.Parse(sp[1]).ToString("x2") + ":" + int.Parse(sp[2]).ToString("x2") + int.Parse(sp[3]).ToString("x2");
                                execOutput("netsh", String.Format("int ipv6 add route {0}/128 {1}{2} metric={3}", ipq, ifIndex, routeq, metric));
                                staticRouteOrigCmds.Add(String.Format("int ipv6 add route {0}/128 {1}{2} metric={3}", ipq, ifIndex, routeq, metric));
                                staticRouteCmds.Add(String.Format("int ipv6 del route {0}/128 {1}{2}", ipq, ifIndex, routeq));
                            }
                        }
                        metric++;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void clearRoutes(bool openvpn)
        {
            // Cuts default routing off the physical adapters and records how to undo it. Without
            // the openvpn flag it first deletes each IPv4 and IPv6 default route and sends all
            // IPv4 traffic to the SoftEther adapter through two /1 routes. In every case it turns
            // on ignoredefaultroutes for the physical adapters and writes route.rem.
            log.Debug("clearRoutes()");
            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection networkInstances = networkAdapterConfig.GetInstances();
            
            if (!openvpn)
            {
                String outq = execOutput("netsh", "int ipv4 show route");
                int line = 0;
                foreach (String l in outq.Split('\n'))
                {
                    // The first two lines of netsh output are skipped as headers. Columns after
                    // splitting on whitespace are publish, type, metric, prefix, interface index,
                    // and gateway or interface name.
                    if (line > 1)
                    {
                        String[] parts = Regex.Split(l.TrimEnd(), @"\s+");
                        if (parts.Count() > 1)
                        {
                            if (parts[3] == "0.0.0.0/0" && !Regex.Match(parts[5], @"[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+").Success)
                            {
                                staticRouteCmds.Add("int ipv4 add route 0.0.0.0/0 " + parts[4] + " metric=" + parts[2]);
                                staticRouteOrigCmds.Add("int ipv4 del route 0.0.0.0/0 " + parts[4]);
                                execOutput("netsh", "int ipv4 del route 0.0.0.0/0 " + parts[4]);
                            }
                            else if (parts[3] == "0.0.0.0/0")
                            {
                                staticRouteCmds.Add("int ipv4 add route 0.0.0.0/0 " + parts[4] + " " + parts[5] + " metric=" + parts[2]);
                                staticRouteOrigCmds.Add("int ipv4 del route 0.0.0.0/0 " + parts[4] + " " + parts[5]);
                                execOutput("netsh", "int ipv4 del route 0.0.0.0/0 " + parts[4] + " " + parts[5]);
                            }
                        }
                    }
                    line++;
                }

                outq = execOutput("netsh", "int ipv6 show route");
                line = 0;
                foreach (String l in outq.Split('\n'))
                {
                    if (line > 1)
                    {
                        String[] parts = Regex.Split(l.TrimEnd(), @"\s+");
                        if (parts.Count() > 1)
                        {
                            // Same scheme for IPv6: a last column without a colon is taken as an
                            // interface name rather than a gateway.
                            if (parts[3] == "::/0" && !parts[5].Contains(":"))
                            {
                                staticRouteCmds.Add("int ipv6 add route ::/0 " + parts[4] + " metric=" + parts[2]);
                                staticRouteOrigCmds.Add("int ipv6 del route ::/0 " + parts[4]);
                                execOutput("netsh", "int ipv6 del route ::/0 " + parts[4]);
                            }
                            else if (parts[3] == "::/0")
                            {
                                staticRouteCmds.Add("int ipv6 add route ::/0 " + parts[4] + " " + parts[5] + " metric=" + parts[2]);
                                execOutput("netsh", "int ipv6 del route ::/0 " + parts[4] + " " + parts[5]);
                                staticRouteOrigCmds.Add("int ipv6 del route ::/0 " + parts[4] + " " + parts[5]);

                            }
                        }
                    }
                    line++;
                }
            }

            // Counted the same way as in restoreRoutes; store=active applies to the running
            // configuration only.
            using (var finished = new CountdownEvent(1))
            {
                foreach (ManagementObject instance in networkInstances)
                {
                    uint ifIndex = (uint)instance.Properties["InterfaceIndex"].Value;
                    String desc = (String)instance.Properties["Description"].Value;
                    if (desc != "VPN Client Adapter - VPN" && !desc.StartsWith("TAP-Windows Adapter V9"))
                    {
                        new Thread(() =>
                        {
                            try
                            {
                                execOutput("netsh", string.Format("int ipv4 set interface {0} ignoredefaultroutes=enabled store=active", ifIndex));
                            }
                            finally
                            {
                                finished.Signal();
                            }
                        }).Start();
                        finished.AddCount();

                        new Thread(() =>
                        {
                            try
                            {
                                execOutput("netsh", string.Format("int ipv6 set interface {0} ignoredefaultroutes=enabled store=active", ifIndex));
                            }
                            finally
                            {
                                finished.Signal();
                            }
                        }).Start();
                        finished.AddCount();
                    }
                    else if (!openvpn && desc == "VPN Client Adapter - VPN")
                    {
                        String ip = (openvpn ? "10.4.0.1" : "10.1.0.1");
                        staticRouteCmds.Add(String.Format("int ipv4 del route 0.0.0.0/1 {0} {1}", ifIndex, ip));
                        staticRouteCmds.Add(String.Format("int ipv4 del route 128.0.0.0/1 {0} {1}", ifIndex, ip));
                        new Thread(() =>
                        {
                            try
                            {
                                execOutput("netsh", string.Format("int ipv4 add route 0.0.0.0/1 {0} {1} metric=0", ifIndex, ip));
                            }
                            finally
                            {
                                finished.Signal();
                            }
                        }).Start();
                        finished.AddCount();

                        new Thread(() =>
                        {
                            try
                            {
                                execOutput("netsh", string.Format("int ipv4 add route 128.0.0.0/1 {0} {1} metric=0", ifIndex, ip));
                            }
                            finally
                            {
                                finished.Signal();
                            }
                        }).Start();
                        finished.AddCount();
                    }
                }
                finished.Signal();
                finished.Wait();
            }
            // Written last, after all threads have finished, so the marker only appears once the
            // changes are in place.
            File.WriteAllText(ProgramFilesDir() + "\\GalneFen\\route.rem", "");
        }

        private string execOutput(string cmd, string args)
        {
            // Runs the program without a window and returns only its standard output. Output is
            // read to the end before WaitForExit, so a full output pipe cannot leave the child
            // blocked while this side waits.
            using (Process p = new Process())
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.FileName = cmd;
                p.StartInfo.Arguments = args;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is created by InitializeComponent and disposed only on an explicit
            // Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
