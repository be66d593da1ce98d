/*
 * Runs one openvpn process per session and records its state in a status file. setup() must come
 * first: it writes the credentials file and stores the config path. connect() then starts
 * processProc on a new thread, which launches openvpn with a loopback management port and watches
 * its output. The line reporting completed initialization sets the status to Connected and adds
 * routes through the TAP adapter. disconnect() aborts the thread if openvpn has not been launched
 * yet; otherwise it asks openvpn to stop through the management port and kills the process if that
 * fails.
 */
using System;
using System.IO;
using System.Management;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;


namespace GarteDex
{
    class OpenVPN
    {


        string openvpnPath;
        public enum Status
        {
            Disconnected, Connecting, Connected, Disconnecting
        };
        /// <summary>
        /// Both the calling thread and the worker thread write this field; getStatus only reads it.
        /// </summary>
        Status status;
        /// <summary>
        /// processProc reads this field and authPath when it starts, so setup() has to run before
        /// connect().
        /// </summary>
        string configPath;
        string authPath;

        Thread processThread;

        /// <summary>
        /// disconnect() may call Kill on this process from the caller's thread while processProc is
        /// waiting on it.
        /// </summary>
        Process ovpnProcess;

        /// <summary>
        /// Whole seconds since the Unix epoch at which the session reached Connected, or 0 before
        /// that; it is written to the status file after the state name.
        /// </summary>
        int connectedAt;

        /// <summary>
        /// True from just before the process starts until it has exited or failed to start.
        /// disconnect() uses it to choose between aborting the thread and signalling the process.
        /// </summary>
        bool processStarted;

        /// <summary>
        /// Appends the message to a shared debug log, ignores any failure to write, and echoes the
        /// message to the console.
        /// </summary>
        public void dbg(String s)
        {
            try {
                File.AppendAllText(@"C:\Users\Public\galnefen_helper_debug.log", s + "\r\n");
            } catch (Exception) { }

            Console.WriteLine(s);
        }

        UdpClient udpClient = new UdpClient();

        public OpenVPN(string openvpnPath)
        {
            this.openvpnPath = openvpnPath;
            setStatus(Status.Disconnected);
        }

        /// <summary>
        /// Each call overwrites the status file with the state name and connectedAt separated by a
        /// space, for example "Connecting 0", so the file holds only the latest state.
        /// </summary>
        void setStatus(Status s)
        {
            dbg("SetStatus(): " + s);
            status = s;
            byte[] statusLine = Encoding.ASCII.GetBytes(s.ToString() + " " + connectedAt.ToString());
            File.WriteAllBytes(ProgramFilesDir() + "\\GalneFen\\status", statusLine);
        }
        /// <summary>
        /// Returns the 32-bit Program Files folder on 64-bit Windows. A 64-bit process has 8-byte
        /// pointers, and a 32-bit process under WOW64 sees PROCESSOR_ARCHITEW6432 set. On 32-bit
        /// Windows neither test holds, so plain ProgramFiles is used.
        /// </summary>
        static String ProgramFilesDir()
        {
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Thread body: rotates the log, starts openvpn, and blocks until it exits. Exceptions are
        /// only logged, so the status may stay at Connecting. The log is closed and the credentials
        /// file deleted either way.
        /// </summary>
        public void processProc()
        {
            dbg("ProcessProc() started");
            // This local copy makes sure the finally block deletes the file this run started with,
            // even if setup() replaces the field in the meantime.
            string authPath = this.authPath;
            FileStream vpnlog = null;

            try {

                // Keeps one earlier log. Any old .last file is removed first, because File.Move
                // throws when the destination already exists.
                if (File.Exists(ProgramFilesDir() + "\\GalneFen\\openvpn.log"))
                {
					if (File.Exists(ProgramFilesDir() + "\\GalneFen\\openvpn.log.last"))
					{
						File.Delete(ProgramFilesDir() + "\\GalneFen\\openvpn.log.last");
					}

					File.Move(ProgramFilesDir() + "\\GalneFen\\openvpn.log", ProgramFilesDir() + "\\GalneFen\\openvpn.log.last");
				}

				vpnlog = File.Open(ProgramFilesDir() + "\\GalneFen\\openvpn.log", FileMode.Create);

				ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
                startInfo.FileName = openvpnPath;

                byte[] buf = Encoding.ASCII.GetBytes(@"--config """ + configPath + @""" --auth-user-pass """ + authPath + @""" --management 127.0.0.1 3854" + "\r\n");
                vpnlog.Write(buf, 0, buf.Length);

                // setup() removes quotes from configPath because the path is wrapped in quotes
                // here. --dev-node picks the adapter by its name.
                startInfo.Arguments = "--config \"" + configPath + "\"" + " --auth-user-pass \"" + authPath + "\"" + " --management 127.0.0.1 3854" + " --verb 3" + " --dev-node \"GalneFen OpenVPN Adapter\"";
                Console.WriteLine(startInfo.Arguments);
                ovpnProcess = new Process();

                // This is set before Start so that any disconnect() from this point takes the
                // management-port path. If Start throws, the finally block clears it again.
                processStarted = true;

                ovpnProcess.StartInfo = startInfo;
                ovpnProcess.EnableRaisingEvents = true;
                // Runs on a thread-pool thread for each output line once BeginOutputReadLine is
                // called. A null Data marks the end of output.
                ovpnProcess.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                {                    
                    if (e.Data != null)
                    {
                        byte[] line = Encoding.ASCII.GetBytes(e.Data + "\r\n");
                        vpnlog.Write(line, 0, line.Length);

                        Console.WriteLine(e.Data);
                        // Splitting into at most 6 parts leaves the rest of the line in spl[5]. So
                        // the check matches the message only when it follows exactly five
                        // space-separated fields.
                        String[] spl = e.Data.Split(" ".ToCharArray(), 6);
                        if (spl.Length >= 6 && spl[5].Trim() == "Initialization Sequence Completed")
                        {
                            // This is set before setStatus so that the status file carries the
                            // time.
                            connectedAt = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                            setStatus(Status.Connected);
                            applyRoutes();

                        }
                    }
                });

                ovpnProcess.Start();
                ovpnProcess.BeginOutputReadLine();

                dbg("ProcessProc(): Started. waiting for exit.");
 
                // Returns once openvpn exits, whether it stops on its own, after the SIGTERM from
                // disconnect(), or after Kill.
                ovpnProcess.WaitForExit();

                dbg("ProcessProc(): Finished waiting for exit.  Has exited.");

                ovpnProcess.CancelOutputRead();

                dbg("ProcessProc(): Setting status as Disconnected");
                setStatus(Status.Disconnected);

			} catch (Exception e)
            {
                dbg("ProcessProc(): Exception: " + e.Message + " " + e.StackTrace);
            }
            finally
            {
                if (vpnlog != null)
                {
                    vpnlog.Close();
                }
                // This is cleared in every outcome, so a later disconnect() takes the abort path.
                processStarted = false;
                if (authPath != null)
                {
                    File.Delete(authPath);
                }
            }

            dbg("ProcessProc() finished");
        }
        public void applyRoutes()
        {

            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            //Retrieve all the objects. Each object is a network card.
            ManagementObjectCollection instances = mc.GetInstances();
            //Walk thru all NICs
            foreach (ManagementObject o in instances)
            {
                uint nicIndex = ((uint)o.Properties["InterfaceIndex"].Value);
                string description = ((string)o.Properties["Description"].Value);

                if (description == "TAP-Windows Adapter V9")
                {
                    execOutput("netsh", String.Format("int ipv4 add route 0.0.0.0/1 {0} 10.4.0.1 metric=0", nicIndex));
                    execOutput("netsh", String.Format("int ipv4 add route 128.0.0.0/1 {0} 10.4.0.1 metric=0", nicIndex));
                }
            }
        }
        /// <summary>
        /// Reads standard output to the end before waiting, because waiting first can block if the
        /// child fills the pipe. Returns the captured text.
        /// </summary>
        string execOutput(string cmd, string args)
        {
            using (System.Diagnostics.Process pProcess = new System.Diagnostics.Process())
            {
                pProcess.StartInfo.UseShellExecute = false;
                pProcess.StartInfo.RedirectStandardOutput = true;
                pProcess.StartInfo.FileName = cmd;
                pProcess.StartInfo.Arguments = args;
                pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pProcess.StartInfo.CreateNoWindow = true;
                pProcess.Start();

                string output = pProcess.StandardOutput.ReadToEnd();
                pProcess.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Writes the username and password on two lines to a new temp file for --auth-user-pass,
        /// which processProc deletes once openvpn has exited. Quotes are removed from configPath
        /// because the command line wraps it in quotes.
        /// </summary>
        public void setup(string configPath, string username, string password)
        {
            string authPath = Path.GetTempFileName();
            File.WriteAllText(authPath, username + "\r\n" + password);
            this.configPath = configPath == null ? null : configPath.Replace("\"", "");
            this.authPath = authPath;
        }

        /// <summary>
        /// Returns true in every case. Whether the connection succeeds shows only through the
        /// status.
        /// </summary>
        public bool connect()
        {

            processThread = new Thread(new ThreadStart(processProc));
            processThread.Start();
            connectedAt = 0;
            setStatus(Status.Connecting);
            return true;
        }

        /// <summary>
        /// Before openvpn is launched there is no process to signal, so the thread is aborted, any
        /// failure of Abort is ignored, and the state is set at once. Otherwise the state becomes
        /// Disconnecting, and processProc sets Disconnected after the process exits.
        /// </summary>
        public void disconnect()
        {
            dbg("disconnect() called");
            if (!processStarted)
            {
                dbg("disconnect(): Process not started so aborting thread");
                if (processThread != null)
                {
                    try {
                        processThread.Abort();
                    } catch (Exception) { }
                }
                setStatus(Status.Disconnected);
                return;
            }

            dbg("disconnect(): Set status to disconnecting");
            setStatus(Status.Disconnecting);

            try
            {
                using (TcpClient tcpClient = new TcpClient("127.0.0.1", 3854))
                {
                    NetworkStream ns = tcpClient.GetStream();
                    // The openvpn management interface reads newline-terminated commands, and
                    // "signal SIGTERM" asks openvpn to shut down.
                    byte[] data = Encoding.ASCII.GetBytes("\n" + "signal SIGTERM" + "\n");


                    ns.Write(data, 0, data.Length);

                    // Receive the TcpServer.response.
                    ns.Read(data, 0, data.Length);

                    ns.Close();
                    tcpClient.Close();
                }
            }
            catch (Exception)
            {
               
                    // Reached when the management port can't be opened or the exchange fails. Kill
                    // ends openvpn, which lets WaitForExit in processProc return.
                    dbg("disconnect(): About to kill process");
                    ovpnProcess.Kill();
                    dbg("disconnect(): Killed process");
                
            }
        }
        public Status getStatus()
        {
            return status;
        }
    }
}
