using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace GalneFen
{
    /// <summary>
    /// The protocol of a connection. The numbers match the stored "protocol" setting.
    /// </summary>
    public enum VPNType
    {
        SoftEther, OpenVPN
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public enum ConnectionStatus
        {
            Disconnected, Connecting, Connected
        }

        public string apiKey = "";
        public string uniqueId;
        public bool loggedIn = false;
        public bool isBusiness = false;
        public int bestCityId;
        public ConnectionStatus status = ConnectionStatus.Disconnected;
        public VPNType currentConnectionType;
        public bool expectedDisconnect = false;
        public bool doReconnect = false;
        public bool cleanExit = false;

        public LoginPage loginPage;
        public MainContentPage mainContentPage;

        /// <summary>
        /// conn carries the commands. The status watcher polls on a second connection, whose
        /// socket is seSocket, so App.CloseRoutine can shut it down before it uses conn.
        /// </summary>
        public SoftEther.Connection conn;
        private SoftEther.Connection statusConn;
        public Socket seSocket;
        /// <summary>
        /// Follows OpenVPN's management interface while an OpenVPN connection runs.
        /// </summary>
        public Socket ovpnSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        private DispatcherTimer statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private string vpnUsername;
        private string vpnPassword;
        private bool profileLoaded = false;
        private Location connectedLocation;
        private DateTime connectedAt;
        private bool seDropped = false;
        private string ovpnReceived = "";

        public MainWindow()
        {
            InitializeComponent();

            // The Run key starts the app with /minimized.
            if (Environment.GetCommandLineArgs().Contains("/minimized"))
            {
                WindowState = WindowState.Minimized;
            }

            // Set before the pages are built, since SettingsControl sends it at once.
            uniqueId = Settings.getString("uniqueId");
            if (uniqueId == "")
            {
                uniqueId = Guid.NewGuid().ToString();
                Settings.setString("uniqueId", uniqueId);
            }

            loginPage = new LoginPage();
            mainContentPage = new MainContentPage();
            mainContentPage.mainPage.buttonSlider.lblPrompt.Content = "Connect";

            //Tell SoftEther to show its UI so we can call the API
            Process.Start(SettingsControl.ProgramFilesDir() + "\\GalneFen\\vpnclient_x64.exe", "/uihelp");
            conn = new SoftEther.Connection("127.0.0.1", 9930);
            statusConn = new SoftEther.Connection("127.0.0.1", 9930);
            seSocket = statusConn.client.Client;
            statusTimer.Tick += StatusTimer_Tick;

            // LoginPage stores the API key protected for this Windows user.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen");
            if (key != null && key.GetValue("keyCipherText") != null && key.GetValue("keyEntropy") != null)
            {
                apiKey = Encoding.UTF8.GetString(ProtectedData.Unprotect((byte[])key.GetValue("keyCipherText"), (byte[])key.GetValue("keyEntropy"), DataProtectionScope.CurrentUser));
                isBusiness = Settings.getBool("isBusiness");
                bestCityId = Settings.getInt("bestCity");
                mainContentPage.mainPage.lblEmail.Content = Settings.getString("email");
                btnTab2.Visibility = isBusiness ? Visibility.Collapsed : Visibility.Visible;
                grdTabs.Columns = isBusiness ? 2 : 3;
                loggedIn = true;

                mainContentPage.mainPage.PopulateLocations();
                StartClient();
                GoToMainPage();
                getProfile();
            }
            else
            {
                fraPages.Navigate(loginPage);
            }
        }

        /// <summary>
        /// Sends one command to the helper service and returns its reply, or "" when the helper
        /// can't be reached.
        /// </summary>
        public string doCmd(string cmd)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "galnefen-pipe", PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    pipe.ReadMode = PipeTransmissionMode.Message;
                    // The helper decodes the command as UTF-16 and answers in UTF-8.
                    byte[] request = Encoding.Unicode.GetBytes(cmd);
                    pipe.Write(request, 0, request.Length);
                    byte[] reply = new byte[255];
                    int length = pipe.Read(reply, 0, reply.Length);
                    return Encoding.UTF8.GetString(reply, 0, length);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not reach the helper for '" + cmd.Split(' ')[0] + "': " + e.Message);
                return "";
            }
        }

        public void ShowNotification(string message)
        {
            new NotifyWindow().ShowMessage(message);
        }

        public void StartClient()
        {
            statusTimer.Start();
        }

        public void StopClient()
        {
            statusTimer.Stop();
        }

        public void GoToMainPage()
        {
            fraPages.Navigate(mainContentPage);
            // The features need the API key, which the control lacked when it was built.
            mainContentPage.settingsPage.settingsControl.updateFeatures();
        }

        public void getProfile()
        {
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("X-Api-Key", apiKey);
                client.DownloadDataCompleted += GetProfileCompleted;
                client.DownloadDataAsync(new Uri("https://api.service.example/api/account/profile"));
            }
        }

        private void GetProfileCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Console.WriteLine("Could not get the profile: " + e.Error.Message);
                return;
            }

            dynamic json = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(e.Result));
            vpnUsername = json.data.vpnUsername;
            vpnPassword = json.data.vpnPassword;

            // Connect on launch acts on the first profile of a run only.
            if (!profileLoaded && Settings.getBool("connectOnLaunch") && status == ConnectionStatus.Disconnected)
            {
                DoConnect();
            }
            profileLoaded = true;
        }

        /// <summary>
        /// Starts a connection to the location in the dropdown. The status watcher finishes it once
        /// the tunnel is up.
        /// </summary>
        public void DoConnect()
        {
            MainPage mainPage = mainContentPage.mainPage;
            Location location = mainPage.locations.FirstOrDefault(l => l.city_id == mainPage.locationDropdown.cityId);
            if (status != ConnectionStatus.Disconnected || location == null || vpnUsername == null)
            {
                return;
            }

            status = ConnectionStatus.Connecting;
            expectedDisconnect = false;
            seDropped = false;
            connectedLocation = location;
            mainPage.lblStatusDetail.Text = "Connecting to " + mainPage.locationDropdown.lblLocation.Text + "...";

            string server = location.bestIP;
            Settings.setString("last_hostname", server);
            currentConnectionType = (VPNType)Settings.getInt("protocol", 1);
            doCmd("add_route " + server);

            if (currentConnectionType == VPNType.SoftEther)
            {
                // The account and the adapter are the ones NorvoTec created.
                conn.ChangeAccount("galnefen", server, Settings.getInt("softEtherPortNum", 443), "DEFAULT", vpnUsername, vpnPassword, "VPN", true, !Settings.getBool("easyFirewallTraversal"));
                conn.ConnectAccount("galnefen");
                return;
            }

            // The app may not write to the program folder, so the config goes to the user's temp
            // folder. OpenVPN reads a backslash in a config file as an escape, so the CA path
            // shipped beside the other OpenVPN files doubles them.
            string config = Path.Combine(Path.GetTempPath(), "galnefen.ovpn");
            string ca = (SettingsControl.ProgramFilesDir() + "\\GalneFen\\openvpn\\ca.crt").Replace("\\", "\\\\");
            File.WriteAllText(config, "client\r\ndev tun\r\nproto " + Settings.getString("openVpnProto", "udp") + "\r\nremote " + server + " " + Settings.getInt("openVpnPortNum", 1194) + "\r\nca \"" + ca + "\"\r\nnobind\r\npersist-key\r\npersist-tun\r\nauth-user-pass\r\n");
            // The helper joins all but the last two words back into the path.
            doCmd("ovpn_setup " + config + " " + vpnUsername + " " + vpnPassword);
            doCmd("ovpn_connect");

            // The helper starts OpenVPN with --management 127.0.0.1 3854, which listens shortly
            // after. "state on" makes it write each state change as >STATE:<time>,<NAME>,...
            ovpnReceived = "";
            for (int tries = 0; tries < 20; tries++)
            {
                ovpnSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    ovpnSocket.Connect("127.0.0.1", 3854);
                    ovpnSocket.Send(Encoding.ASCII.GetBytes("state on\n"));
                    return;
                }
                catch (SocketException)
                {
                    ovpnSocket.Close();
                    Thread.Sleep(250);
                }
            }
        }

        public void DoDisconnect()
        {
            if (currentConnectionType == VPNType.SoftEther)
            {
                conn.DisconnectAccount("galnefen");
            }
            else
            {
                // The management interface serves one client at a time, and ovpn_disconnect
                // connects to it to send SIGTERM.
                ovpnSocket.Close();
                doCmd("ovpn_disconnect");
                // ovpn_disconnect only signals OpenVPN; a new one may start once the old one exits.
                for (int tries = 0; tries < 20 && doCmd("ovpn_status") != "Disconnected"; tries++)
                {
                    Thread.Sleep(250);
                }
            }
            doCmd("restore_routes");
            doCmd("restore_dns");
            status = ConnectionStatus.Disconnected;
            ShowDisconnected();

            if (doReconnect)
            {
                doReconnect = false;
                DoConnect();
            }
        }

        /// <summary>
        /// The status watcher: follows the tunnel while the status is not Disconnected.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            if (status == ConnectionStatus.Disconnected)
            {
                return;
            }
            if (status == ConnectionStatus.Connected)
            {
                mainContentPage.mainPage.lblTime.Content = (DateTime.Now - connectedAt).ToString(@"hh\:mm\:ss");
            }

            if (currentConnectionType == VPNType.SoftEther)
            {
                SoftEther.Pack reply = statusConn.GetAccountStatus("galnefen");
                bool up = reply.HasElement("Connected") && reply["Connected"].values[0].intValue == 1;
                if (!reply.HasElement("Active") || reply["Active"].values[0].intValue == 0)
                {
                    TunnelGone();
                }
                else if (up && status == ConnectionStatus.Connecting)
                {
                    TunnelUp();
                }
                else if (!up && status == ConnectionStatus.Connected)
                {
                    // The account retries by itself; its routes are cleared again once it is back.
                    seDropped = true;
                }
                else if (up && seDropped)
                {
                    seDropped = false;
                    doCmd("reclear_routes");
                }
                return;
            }

            try
            {
                if (!ovpnSocket.Poll(0, SelectMode.SelectRead))
                {
                    return;
                }
                // Readable with nothing to read means OpenVPN closed the socket: it has exited.
                if (ovpnSocket.Available == 0)
                {
                    TunnelGone();
                    return;
                }
                byte[] buffer = new byte[ovpnSocket.Available];
                ovpnReceived += Encoding.ASCII.GetString(buffer, 0, ovpnSocket.Receive(buffer));
                string[] lines = ovpnReceived.Split('\n');
                ovpnReceived = lines[lines.Length - 1];
                if (status == ConnectionStatus.Connecting && lines.Any(l => l.StartsWith(">STATE:") && l.Split(',')[1] == "CONNECTED"))
                {
                    TunnelUp();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                TunnelGone();
            }
        }

        private void TunnelUp()
        {
            // The helper keeps the SID to read this user's kill switch setting if the app dies.
            string sid = WindowsIdentity.GetCurrent().User.Value;
            doCmd((currentConnectionType == VPNType.SoftEther ? "clear_routes " : "clear_routes_ovpn ") + sid);
            doCmd("apply_dns");
            status = ConnectionStatus.Connected;
            connectedAt = DateTime.Now;
            connectedLocation.connected = true;

            MainPage mainPage = mainContentPage.mainPage;
            mainPage.MakeGreen();
            mainPage.buttonSlider.MakeGreen();
            mainPage.buttonSlider.SlideToRight();
            mainPage.buttonSlider.lblPrompt.Content = "Disconnect";
            mainPage.lblStatusDetail.Text = "Connected to " + mainPage.locationDropdown.lblLocation.Text;
            mainPage.lblTime.Content = "00:00:00";
            mainPage.gChooseLocation.Visibility = Visibility.Collapsed;
            mainPage.gConnectionTime.Visibility = Visibility.Visible;
            ShowNotification(mainPage.lblStatusDetail.Text);
        }

        /// <summary>
        /// The tunnel went down without DoDisconnect. With the kill switch on, a tunnel that was up
        /// leaves its routes cleared until the user re-enables the internet.
        /// </summary>
        private void TunnelGone()
        {
            if (status == ConnectionStatus.Connected && !expectedDisconnect && Settings.getBool("killSwitchEnabled"))
            {
                Settings.setBool("killSwitchActivated", true);
                mainContentPage.mainPage.gridKillSwitch.Visibility = Visibility.Visible;
            }
            else
            {
                doCmd("restore_routes");
                doCmd("restore_dns");
            }
            status = ConnectionStatus.Disconnected;
            ShowDisconnected();
            ShowNotification("Disconnected from " + mainContentPage.mainPage.locationDropdown.lblLocation.Text);
        }

        private void ShowDisconnected()
        {
            MainPage mainPage = mainContentPage.mainPage;
            mainPage.MakeBlue();
            mainPage.buttonSlider.MakeBlue();
            mainPage.buttonSlider.SlideToLeft();
            mainPage.buttonSlider.lblPrompt.Content = "Connect";
            mainPage.lblStatusDetail.Text = "";
            mainPage.gConnectionTime.Visibility = Visibility.Collapsed;
            mainPage.gChooseLocation.Visibility = Visibility.Visible;
            if (connectedLocation != null)
            {
                connectedLocation.connected = false;
                connectedLocation = null;
            }
        }

        /// <summary>
        /// Leaves after the update installer has started.
        /// </summary>
        public void Quit()
        {
            cleanExit = true;
            if (status != ConnectionStatus.Disconnected)
            {
                expectedDisconnect = true;
                DoDisconnect();
            }
            Application.Current.Shutdown();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ((App)Application.Current).CloseRoutine();
        }

        private void fraPages_Navigated(object sender, NavigationEventArgs e)
        {
            // The tabs belong to the main view.
            grdTabs.Visibility = e.Content == mainContentPage ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnTab1_Click(object sender, RoutedEventArgs e)
        {
            mainContentPage.fraPages.Navigate(mainContentPage.mainPage);
        }

        private void btnTab2_Click(object sender, RoutedEventArgs e)
        {
            mainContentPage.mainPage.PopulateSelector(mainContentPage.streamingPage.selector, false, "streaming");
            mainContentPage.fraPages.Navigate(mainContentPage.streamingPage);
        }

        private void btnTab3_Click(object sender, RoutedEventArgs e)
        {
            mainContentPage.goToLocations();
        }
    }
}
