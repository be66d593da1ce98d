/*
 * Builds a plain-text diagnostics report on a background thread while this window shows progress,
 * then shows the report in a results dialog and closes. The worker queries the local VPN client's
 * management API, records OS and runtime facts, captures the output of network and service console
 * commands, appends the VPN log files, pings hosts and probes two HTTPS endpoints. Every finding
 * is appended through addToLog to the shared log string. setStatus moves each progress step onto
 * the UI thread. Route and DNS restore commands go to the main window after gathering and before
 * the results dialog opens.
 */
namespace GalneFen
{
    using System;
    using System.Windows;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Text;
    using System.Diagnostics;
    using System.Timers;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Windows.Controls;
    using System.Threading;

    /// <summary>
    /// Interaction logic for DiagnosticsWindow.xaml
    /// </summary>
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>
        /// The report text. It starts null, and string concatenation treats null as empty, so the
        /// first addToLog call works without initialisation.
        /// </summary>
        string log;
        System.Windows.Forms.SaveFileDialog dlgSave;
        /// <summary>
        /// Held in a field so the Cancel handler can abort the gathering.
        /// </summary>
        Thread thread;

        public DiagnosticsWindow()
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            InitializeComponent();

            // Matches the highest step passed to setStatus, so the bar is full at step 5.
            prgProgress.Maximum = 5;

            // Read here in the constructor on the UI thread, before the worker starts. The worker
            // later uses it to send the restore commands.
            MainWindow wnd = (MainWindow)System.Windows.Application.Current.MainWindow;

            // Read once before the worker starts. An empty string means there is no previous
            // server, and the last-server section then logs only its header.
            string last_hostname = Settings.getString("last_hostname", "");

            thread = new Thread(() =>
            {
                try
                {
                    this.dlgSave = new System.Windows.Forms.SaveFileDialog();
                    this.dlgSave.DefaultExt = ".txt";
                    this.dlgSave.FileName = "galnefen_windows_diag.txt";
                    this.dlgSave.Filter = "Text Files|*.txt";

                    // Gates only the SoftEther queries. The general, network and log sections run
                    // either way, even when the SoftEther queries throw.
                    bool softether_fail = false;

                    try
                    {
                        try
                        {
                            //Tell SoftEther to show its UI so we can call the API later
                            Process etherProc = new Process();
                            etherProc.StartInfo.UseShellExecute = false;
                            etherProc.StartInfo.RedirectStandardOutput = true;
                            etherProc.StartInfo.RedirectStandardError = true;
                            // ProgramFilesDir resolves to the 32-bit Program Files folder on
                            // 64-bit Windows, so the executable is looked up under that folder's
                            // install subfolder.
                            etherProc.StartInfo.FileName = ProgramFilesDir() + "\\GalneFen\\vpnclient_x64.exe";
                            etherProc.StartInfo.Arguments = "/uihelp";
                            etherProc.Start();

                            this.addToLog("*** SOFTETHER INFORMATION:");
                            // Talks to the client's management service on the loopback address,
                            // port 9930.
                            SoftEther.Connection etherConn = new SoftEther.Connection("127.0.0.1", 9930);

                            if (etherConn == null)
                            {
                                this.addToLog("--- ERROR: Could not create connection to SoftEther");
                                softether_fail = true;
                            }

                            if (etherConn.client == null)
                            {
                                this.addToLog("--- ERROR: No connection created");
                                softether_fail = true;
                            }

                            // A null result from GetObject is logged as a missing device or
                            // account, not as an error.
                            if (!softether_fail) {
                                SoftEther.Pack pack = etherConn.GetObject("Vlan", "DeviceName", new SoftEther.Value("VPN", false));
                                if (pack == null)
                                {
                                    this.addToLog("--- No Device");
                                }
                                else
                                {
                                    this.addToLog("=== DEVICE:");
                                    this.addToLog(pack.ToString());
                                }

                                pack = etherConn.GetObject("Account", "AccountName", new SoftEther.Value("galnefen", true));
                                if (pack == null)
                                {
                                    this.addToLog("--- No Account");
                                }
                                else
                                {
                                    this.addToLog("=== ACCOUNT:");
                                    this.addToLog(pack.ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            this.addToLog("--- ERROR: " + ex.Message);
                        }

                        // Step 1 of 5. It is reached even when the VPN section failed.
                        setStatus(1, "Gathering information...");

                        this.addToLog("=====================================================================================");
                        this.addToLog("*** GENERAL INFORMATION");
                        this.addToLog("OSVersion = " + System.Environment.OSVersion);
                        this.addToLog("ProcessorCount = " + System.Environment.ProcessorCount);
                        this.addToLog("64-bit OS = " + Environment.Is64BitOperatingSystem.ToString());
                        this.addToLog("64-bit Process = " + Environment.Is64BitProcess.ToString());
                        this.addToLog("FrameworkDescription = " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
                        this.addToLog("OSDescription = " + System.Runtime.InteropServices.RuntimeInformation.OSDescription);

                        this.addToLog("=====================================================================================");
                        this.addToLog("*** NETWORKING INFORMATION");
                        // execOutput splits each entry at its first space into program and
                        // arguments, so quoted service names stay intact inside the argument
                        // string.
                        string[] cmds = new string[] { "ipconfig /all", "netsh int ipv4 show route", "netsh int ipv6 show route", "sc query \"GalneFen Helper Service\"", "sc query \"galnefen\"", "netsh int ipv4 show config", "netsh int ipv6 show config", "netsh int ipv4 show interfaces level=verbose", "netsh int ipv6 show interfaces level=verbose" };
                        this.runCmds(cmds);

                        this.addToLog("=====================================================================================");
                        this.addToLog("*** OPENVPN LOGS");

                        // The older log is written before the current one. A missing file is
                        // skipped silently, but a read failure jumps to the outer catch and ends
                        // the gathering.
                        if (File.Exists(ProgramFilesDir() + "\\GalneFen\\openvpn.log.last"))
                        {
                            this.addToLog("--- openvpn.log.last:");
                            this.addToLog(File.ReadAllText(ProgramFilesDir() + "\\GalneFen\\openvpn.log.last"));
                        }

                        if (File.Exists(ProgramFilesDir() + "\\GalneFen\\openvpn.log"))
                        {
                            this.addToLog("--- openvpn.log:");
                            this.addToLog(File.ReadAllText(ProgramFilesDir() + "\\GalneFen\\openvpn.log"));
                        }

                        setStatus(2, "Checking connectivity...");
                        // -n 4 sends four echo requests. Ping's output is captured whether or not
                        // the host answers.
                        cmds = new string[] { "ping -n 4 api.galnefen.example" };
                        this.runCmds(cmds);

                        setStatus(3, "Checking API accessibility...");
                        this.addToLog("=====================================================================================");
                        this.addToLog("*** API ACCESSIBILITY");

                        // GetResponse throws WebException for HTTP error statuses. Those cases are
                        // logged through the catch as the exception message, without the "Response
                        // code" line.
                        var api_request = WebRequest.CreateHttp("https://api.status-probe.example/api/session/ipcheck");
                        api_request.Method = "GET";

                        try
                        {
                            using (var response = (HttpWebResponse)api_request.GetResponse())
                            {
                                this.addToLog("API: Response code = " + response.StatusCode);
                                // The body is decoded as ASCII, so any non-ASCII byte appears as
                                // '?' in the report.
                                var encoding = ASCIIEncoding.ASCII;
                                using (var reader = new System.IO.StreamReader(response.GetResponseStream(), encoding))
                                {
                                    string responseText = reader.ReadToEnd();
                                    this.addToLog("Content = " + responseText);
                                }
                            }
                        }
                        catch (System.Net.WebException ex)
                        {
                            this.addToLog("Exception: " + ex.Message);
                        }

                        this.addToLog("=====================================================================================");
                        this.addToLog("*** LAST USED SERVER ACCESSIBILITY");
                        setStatus(4, "Checking server accessibility...");

                        if (last_hostname != "")
                        {
                            cmds = new string[] { "ping -n 4 " + last_hostname };
                            this.runCmds(cmds);

                            // A 403 arrives as a WebException, so an "Exception:" line mentioning
                            // 403 is the normal result of this probe.
                            this.addToLog("Checking SoftEther accessibility (Error 403 expected)...");
                            var se_request = WebRequest.CreateHttp("https://" + last_hostname);
                            se_request.Method = "GET";

                            try
                            {
                                using (var response = (HttpWebResponse)se_request.GetResponse())
                                {
                                    this.addToLog("SoftEther: Response code = " + response.StatusCode);
                                    var encoding = ASCIIEncoding.ASCII;
                                    using (var reader = new System.IO.StreamReader(response.GetResponseStream(), encoding))
                                    {
                                        string responseText = reader.ReadToEnd();
                                        this.addToLog("Content = " + responseText);
                                    }
                                }
                            }
                            catch (System.Net.WebException ex)
                            {
                                this.addToLog("Exception: " + ex.Message);
                            }
                        }

                        // Step 5 is shown before the restore commands in the finally block run.
                        setStatus(5, "Restoring all routes and DNS...");
                   }
                   catch (Exception ex)
                   {
                       // Reached by failures outside the inner catches, such as a console command
                       // that cannot start or an unreadable log file. The remaining sections are
                       // skipped, and the message and stack trace end the report.
                       this.addToLog("--- EXCEPTION: ---");
                       this.addToLog(ex.Message);
                       this.addToLog(ex.StackTrace);
                   }
                   finally
                   {
                       // Routes and DNS are restored even when a step threw or Cancel aborted.
                       wnd.doCmd("restore_routes");
                       wnd.doCmd("restore_dns");
                   }


                   // The full report is also written to console output.
                   Console.WriteLine("*** DIAGS GATHERED");
                   Console.WriteLine(log);

                    // Invoke code on the main thread!
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        // Runs on the UI thread. ShowDialog blocks until the user closes the
                        // results, then this window closes. The worker stays blocked in Invoke
                        // until all of that finishes.
                        DiagnosticResultsWindow wndDiag = new DiagnosticResultsWindow();

                        // Ties the results dialog to this window, so it stays in front of it.
                        wndDiag.Owner = Window.GetWindow(this);
                        wndDiag.txtResults.Text = this.log;

                        wndDiag.ShowDialog();

                        Close();
                    }));
                }
                catch (Exception ex)
                {
                    // Failures outside the gathering block, including ones raised while showing
                    // the results, reach only the console. The user sees no report in that case.
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            });

            // The worker creates a Windows Forms dialog, and those need a single-threaded
            // apartment.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Invoke blocks the worker until the label and bar are updated, so the steps are shown in
        /// order. n is the bar value, from 1 to 5.
        /// </summary>
        private void setStatus(int n, string status)
        {
            this.Dispatcher.Invoke((Action)(() =>
            {
                lblMessage.Text = status;
                prgProgress.Value = n;
            }));
        }

        /// <summary>
        /// Runs the commands one after another in array order. Each one adds a "=== command" header
        /// followed by its complete standard output.
        /// </summary>
        private void runCmds(string[] cmds)
        {
            foreach (String cmd in cmds)
            {
                this.addToLog("=== " + cmd);
                this.addToLog(execOutput(cmd));
            }
        }

        private string execOutput(string cmd)
        {
            // The split is limited to two parts. For example, "netsh int ipv4 show route" gives
            // FileName "netsh" and Arguments "int ipv4 show route". Only standard output is
            // redirected, so text a command writes to standard error is not in the report.
            string[] parts = cmd.Split(new[] { ' ' }, 2);
            using (Process p = new Process())
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.FileName = parts[0];
                p.StartInfo.Arguments = parts[1];
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;

                p.Start();
                // The output is read before WaitForExit. Waiting first could stall if the child
                // filled the pipe buffer and blocked on writing.
                string s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return s;
            }
        }

        /// <summary>
        /// Returns ProgramFiles(x86) when the process is 64-bit (pointer size 8) or is a 32-bit
        /// process on 64-bit Windows, where PROCESSOR_ARCHITEW6432 is set. It returns ProgramFiles
        /// only on 32-bit Windows.
        /// </summary>
        static string ProgramFilesDir()
        {
            if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Each entry ends with CRLF. Strings are immutable, so every call builds a new string
        /// containing the whole log.
        /// </summary>
        public void addToLog(string txt)
        {
            log += txt + "\r\n";
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The abort still runs the worker's restore of routes and DNS.
            thread.Abort();
            // The window closes at once, without waiting for the worker to finish.
            Close();
        }
    }
}
