/*
 * Performs first-run setup for a VPN client when the window is first activated. It adds a per-user
 * autostart entry and launches the client executable in helper mode. Through a
 * SoftEther.Connection session it then makes sure an adapter and an account exist, and it ensures
 * a TAP adapter carries a fixed connection name, installing the driver first if none matches.
 * Window_Activated starts SetupProc on a worker thread and starts a one-second timer. The two
 * share only the working flag: SetupProc clears it as its last step, and the next timer tick then
 * exits the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace NorvoTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        Process uiHelperProcess = null;
        /// <summary>
        /// Null until a connect succeeds; the retry loop in SetupProc ends only once it is set.
        /// </summary>
        SoftEther.Connection conn;

        Thread setupThread;
        System.Timers.Timer pollTimer;

        /// <summary>
        /// Appends each message to a fixed log file and echoes it to the console. Any exception
        /// from the file write is swallowed, so a logging failure does not stop setup.
        /// </summary>
        public void dbg(string s)
        {
            try
            {
                System.IO.File.AppendAllText(@"C:\Users\Public\galnefen_firstrun_debug.log", s + "\r\n");
            }
            catch (Exception)
            {

            }
            Console.WriteLine(s);
        }



        /// <summary>
        /// Written on the setup thread and read on the timer's thread-pool thread; once
        /// PollTimer_Elapsed sees false, it ends the process.
        /// </summary>
        private bool working = true;



        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the 32-bit Program Files folder when this process is 64-bit (8-byte pointers) or
        /// when PROCESSOR_ARCHITEW6432 is set, which Windows defines for a 32-bit process on a
        /// 64-bit OS. Every install path below is built from this result.
        /// </summary>
        static String ProgramFilesDir()
        {
            if (8 == IntPtr.Size || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Setup runs on its own thread so the blocking process, socket and registry calls stay off
        /// the UI thread. It starts on the first activation only.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            // Activated fires again whenever the window regains focus, so the handler is removed
            // before anything else runs.
            Activated -= Window_Activated;
            setupThread = new Thread(SetupProc);
            setupThread.Start();
            // The timer raises Elapsed on thread-pool threads, not the UI thread. With AutoReset
            // it keeps polling working every second until the process exits.
            pollTimer = new System.Timers.Timer(1000);
            pollTimer.Elapsed += PollTimer_Elapsed;
            pollTimer.AutoReset = true;
            pollTimer.Enabled = true;
        }

        private void PollTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if(working == false)
            {
                // Ends the whole process directly from the timer thread, without closing the
                // window.
                Environment.Exit(0);
            }
        }

        void SetupProc()
        {
            // If the Run key cannot be opened, the autostart step is skipped silently. SetValue
            // replaces an existing value of the same name, so running setup again leaves one
            // entry.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if(rk != null)
            {
                rk.SetValue("galnefen", ProgramFilesDir() + "\\GalneFen\\galnefen.exe /minimized");
            }

            dbg("About to run uihelper");
            uiHelperProcess = new Process();
            // Output redirection requires UseShellExecute to be false.
            uiHelperProcess.StartInfo.UseShellExecute = false;
            uiHelperProcess.StartInfo.RedirectStandardOutput = true;
            uiHelperProcess.StartInfo.RedirectStandardError = true;
            uiHelperProcess.StartInfo.FileName = ProgramFilesDir() + "\\GalneFen\\vpnclient_x64.exe";
            dbg("Filename is " + uiHelperProcess.StartInfo.FileName);
            uiHelperProcess.StartInfo.Arguments = "/uihelp";
            dbg("About to start");
            uiHelperProcess.Start();
            // Its output is drained so the helper never blocks on a full pipe.
            uiHelperProcess.BeginOutputReadLine();
            uiHelperProcess.BeginErrorReadLine();
            dbg("Started");
            // The helper started above may not accept on this port yet, so the connection is
            // retried once a second until it does.
            while (conn == null)
            {
                try
                {
                    // Only SocketException is retried. The Connection constructor rethrows it when
                    // nothing is listening yet, and any other exception propagates out of
                    // SetupProc.
                    conn = new SoftEther.Connection("127.0.0.1", 9930);
                }
                catch (SocketException)
                {
                    Thread.Sleep(1000);
                }
            }
            if (conn == null)
            {
                MessageBox.Show("No conn");
            }
            if (conn.client == null)
            {
                MessageBox.Show("No client");
            }
            // GetObject returns null only for a reply whose error value is 1. Until the lookup of
            // adapter VPN stops giving that, each pass requests the adapter, waits a second and
            // checks again, so a create request that already took effect is not sent again.
            while (conn.GetObject("Vlan", "DeviceName", new SoftEther.Value("VPN")) == null)
            {

                conn.CreateAdapter("VPN");
                Thread.Sleep(1000);
            }
            // Same check, create and wait loop for the account. The account names the VPN adapter
            // from the loop above as its device.
            while (conn.GetObject("Account", "AccountName", new SoftEther.Value("galnefen", true)) == null)
            {

                conn.CreateAccount("galnefen", "dummy.galnefen.example", 443, "DEFAULT", "dummyuser", "dummypass", "VPN");
                Thread.Sleep(1000);
            }
            // Becomes true only when a TAP adapter already carries the expected connection name. A
            // TAP adapter with any other name still leads to the driver install below.
            bool have_openvpn_driver = false;
            // Each subkey of this class key describes one adapter. A match on DriverDesc leads
            // through NetCfgInstanceId to that adapter's Connection key, which holds its visible
            // name.
            rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\ControlSet001\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}", true);
            if (rk != null)
            {
                foreach(String subKeyName in rk.GetSubKeyNames())
                {
                    try
                    { 
                        Console.WriteLine("Checking key " + subKeyName);
                        RegistryKey rk2 = rk.OpenSubKey(subKeyName);
                        // A subkey without DriverDesc gives null, which simply fails this
                        // comparison.
                        if ((String)rk2.GetValue("DriverDesc") == "TAP-Windows Adapter V9")
                        {
                            String cfgID = (String)rk2.GetValue("NetCfgInstanceId");
                            RegistryKey rk3 = Registry.LocalMachine.OpenSubKey("SYSTEM\\ControlSet001\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + cfgID + "\\Connection", true);
                            if (rk3 != null && (String)rk3.GetValue("Name") == "GalneFen OpenVPN Adapter")
                            {
                                have_openvpn_driver = true;
                            }
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                        // A subkey the process may not read raises SecurityException and is
                        // skipped, and the scan goes on with the remaining subkeys.
                        continue;                        
                    }
                }
            }
            else
            {
                Console.WriteLine("Could not open registry");
            }

            if (!have_openvpn_driver)
            {

                String dir = ProgramFilesDir() + "\\GalneFen\\openvpn\\";
                // execOutput blocks until the installer exits, so the re-scan below sees whatever
                // the install added.
                System.Console.WriteLine(execOutput(dir + "tapinstall.exe", "install \"" + dir + "OemVista.inf\" tap0901"));
                rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\ControlSet001\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}", true);
                if (rk != null)
                {
                    RegistryKey rk2_net_adapter = null;
                    // Unlike the first scan, this one keeps the last matching TAP subkey. With
                    // several TAP adapters present, the one enumerated last is renamed.
                    foreach (String subKeyName in rk.GetSubKeyNames())
                    {
                        try
                        {
                            Console.WriteLine("Checking key " + subKeyName);
                            RegistryKey rk2 = rk.OpenSubKey(subKeyName);
                            if ((String)rk2.GetValue("DriverDesc") == "TAP-Windows Adapter V9")
                            {
                                rk2_net_adapter = rk2;
                            }
                        }
                        catch (System.Security.SecurityException)
                        {
                            continue;
                        }
                    }

                    if (rk2_net_adapter != null)
                    {
                        Console.WriteLine("FOUND DRIVER!");
                        String cfgID = (String)rk2_net_adapter.GetValue("NetCfgInstanceId");
                        RegistryKey rk3 = null;
                        // Windows adds the new adapter's Connection key shortly after the install.
                        for (int i = 0; rk3 == null && i < 20; i++)
                        {
                            rk3 = Registry.LocalMachine.OpenSubKey("SYSTEM\\ControlSet001\\Control\\Network\\{4D36E972-E325-11CE-BFC1-08002BE10318}\\" + cfgID + "\\Connection", true);
                            if (rk3 == null) Thread.Sleep(250);
                        }
                        // After 20 tries at 250 ms, about five seconds, a missing key skips the
                        // rename and setup still completes.
                        if (rk3 != null)
                        {
                            Console.WriteLine(rk3.GetValue("Name"));
                            // This name is what the first scan checks, so on a later run the
                            // install step is skipped.
                            rk3.SetValue("Name", "GalneFen OpenVPN Adapter");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Could not open registry");
                }
            }
            // This is the signal the timer waits for; the process exits within about a second.
            working = false;
        }

        /// <summary>
        /// Runs a program with no window and returns its full standard output. ReadToEnd comes
        /// before WaitForExit, so the child cannot stall on a full pipe. Standard error is not
        /// redirected and the exit code is not checked.
        /// </summary>
        String execOutput(String cmd, String args)
        {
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
    }
}
