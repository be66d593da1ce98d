/*
 * Shows and saves the app's settings panel. On construction it asks a web service for this
 * device's feature list and, when the reply arrives, fills spFeatures with FeatureSetting rows; it
 * then loads stored values into the controls. Update reads the file version, the current user's
 * Run registry key and Settings values into SliderButtons and combo boxes through setChecked,
 * which raises no change events, so loading writes nothing back. Each toggle or drop-down handler
 * then saves its own key through Settings, or writes the Run key for launch at sign-in. The
 * protocol combo index is the reverse of the stored protocol number, and UpdateItems shows the
 * port grid that matches it.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalneFen {
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>

    public partial class SettingsControl : UserControl
    {
        public bool shown = false;
        /// <summary>
        /// Placeholder row shown while the feature request is pending; it is replaced on success
        /// and reused to show the failure text otherwise.
        /// </summary>
        private Label loadingLabel;
        public SettingsControl() {
            InitializeComponent();
            this.updateFeatures();
            this.Update();
        }
        /// <summary>
        /// Does nothing until the main window exists; otherwise it puts up the placeholder, starts
        /// a POST without waiting for it, and leaves the result to UpdateFeaturesCompleted.
        /// </summary>
        public void updateFeatures() {
            var mWindow = (MainWindow)Application.Current.MainWindow;
            if (mWindow != null) {
                spFeatures.Children.Clear();
                this.loadingLabel = new Label();
                this.loadingLabel.Content = "Loading features...";
                this.loadingLabel.HorizontalAlignment = HorizontalAlignment.Center;
                this.loadingLabel.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                spFeatures.Children.Add(this.loadingLabel);
                using (var client = new WebClient()) {
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("X-Api-Key", mWindow.apiKey);
                    client.UploadDataCompleted += UpdateFeaturesCompleted;
                    // The body is built by hand, with JsonConvert.ToString quoting each value; the
                    // language is the part of the UI culture name before the first hyphen, so
                    // "en-US" sends "en".
                    client.UploadDataAsync(new Uri("https://api.service-host.example/api/session/features"), "POST", Encoding.ASCII.GetBytes("{\"devicename\":" + JsonConvert.ToString(mWindow.uniqueId) + ",\"language\":" + JsonConvert.ToString(Thread.CurrentThread.CurrentUICulture.Name.Split('-')[0]) + "}"));
                }
            }
        }
        /// <summary>
        /// On success, clearing the panel removes the placeholder before one FeatureSetting per
        /// entry of data is added; on error, or on any exception while handling the reply, the
        /// placeholder text changes to the failure message instead.
        /// </summary>
        private void UpdateFeaturesCompleted(object sender, UploadDataCompletedEventArgs e) {
            try {
                if (e.Error==null) {
                    dynamic resp = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(e.Result));
                    Console.WriteLine(resp);
                    spFeatures.Children.Clear();
                    foreach ( var feat in resp.data ) {
                        Console.WriteLine("FEATURE");
                        // A default_state of 1 starts the row on, and any other number starts it
                        // off.
                        FeatureSetting fs = new FeatureSetting((string)feat.shortname, (string)feat.name, ((int)feat.default_state==1));
                        spFeatures.Children.Add(fs);
                    }
                } else {
                    // The WebException may be the error itself or sit underneath it, so both
                    // places are checked before the HTTP response is read.
                    WebException webError = (e.Error as WebException) ?? (e.Error.GetBaseException() as WebException);
                    System.Net.WebResponse resp = webError != null ? webError.Response : null;
                    if (resp != null) {
                        using (var stream = resp.GetResponseStream()) {
                            var reader = new System.IO.StreamReader(stream);
                            var test = JsonConvert.DeserializeObject(reader.ReadToEnd());
                            this.loadingLabel.Content = "Could not get current features.";
                        }
                    } else {
                        this.loadingLabel.Content = "Could not get current features.";
                    }
                }
            } catch(Exception err) {
                Console.WriteLine(err.Message);
                this.loadingLabel.Content = "Could not get current features.";
            }
        }
        public void Update() {
            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            lblVersion.Content = Properties.Strings.AppVersion + ": " + version;

            // The launch-at-sign-in option is the presence of the "galnefen" value under the
            // current user's Run key.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key != null) {
                // setChecked only moves the switch, so the Checked handler that would rewrite the
                // Run value is not triggered here.
                chkStartAtStartup.setChecked((key.GetValue("galnefen") != null), false);
                key.Close();
            }

            chkEnableKillSwitch.setChecked(Settings.getBool("killSwitchEnabled"), false);
            chkEnableEasyFirewall.setChecked(Settings.getBool("easyFirewallTraversal"), false);
            chkConnectOnLaunch.setChecked(Settings.getBool("connectOnLaunch"), false);

            // A stored 0 selects index 1, the SoftEther entry according to UpdateItems; any other
            // value, including the default 1, selects index 0, the OpenVPN entry.
            int protocol = Settings.getInt("protocol", 1);
            Console.WriteLine(protocol);
            if (protocol == 0) {
                cmbProtocol.SelectedIndex = 1;
            } else {
                cmbProtocol.SelectedIndex = 0;
            }

            // Only the saved indexes are restored here; the port numbers and protocol text are
            // saved separately by the drop-down handlers.
            cmbSoftEtherPort.SelectedIndex = Settings.getInt("softEtherPortIdx", 0);
            cmbOpenVpnPort.SelectedIndex = Settings.getInt("openVpnPortIdx", 0);
            cmbOpenVpnProto.SelectedIndex = Settings.getInt("openVpnProtoIdx", 0);
            UpdateItems();
        }
        /// <summary>
        /// Returns the ProgramFiles(x86) folder when the process is 64-bit (8-byte pointers) or
        /// runs under WOW64, and ProgramFiles otherwise.
        /// </summary>
        internal static string ProgramFilesDir() {
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))) {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            } else {
                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }
        private void chkStartAtStartup_Checked(object sender, RoutedEventArgs e) {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key != null) {
                // The command line stored here starts the program with /minimized when the user
                // signs in.
                key.SetValue("galnefen", ProgramFilesDir() + "\\GalneFen\\galnefen.exe /minimized");
                key.Close();
            }
        }

        private void chkStartAtStartup_Unchecked(object sender, RoutedEventArgs e) {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key != null) {
                key.DeleteValue("galnefen");
                key.Close();
            }
        }

        private void chkConnectOnLaunch_Checked(object sender, RoutedEventArgs e) {
            Settings.setBool("connectOnLaunch", chkConnectOnLaunch.isChecked); 
        }

        private void chkConnectOnLaunch_Unchecked(object sender, RoutedEventArgs e) {
            Settings.setBool("connectOnLaunch", chkConnectOnLaunch.isChecked);
        }

        private void chkEnableKillSwitch_Checked(object sender, RoutedEventArgs e) {
            // Turning the kill switch on saves it at once, then shows the confirmation overlay and
            // locks the options until Yes or No is pressed.
            Settings.setBool("killSwitchEnabled", chkEnableKillSwitch.isChecked);
            dialog.Visibility = Visibility.Visible;
            options.IsEnabled = false;
        }

        private void chkEnableKillSwitch_Unchecked(object sender, RoutedEventArgs e) {
            Settings.setBool("killSwitchEnabled", chkEnableKillSwitch.isChecked);
        }

        private void chkEnableEasyFirewall_Checked(object sender, RoutedEventArgs e) {
            Settings.setBool("easyFirewallTraversal", chkEnableEasyFirewall.isChecked);
        }

        private void chkEnableEasyFirewall_Unchecked(object sender, RoutedEventArgs e) {
            Settings.setBool("easyFirewallTraversal", chkEnableEasyFirewall.isChecked);
        }

        private void btnNo_Click(object sender, RoutedEventArgs e) {
            // setChecked raises no Unchecked event, so the false value has to be saved explicitly
            // below.
            chkEnableKillSwitch.setChecked(false);

            //save the setting
            Settings.setBool("killSwitchEnabled", false);

            dialog.Visibility = Visibility.Hidden;
            options.IsEnabled = true;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e) {
            dialog.Visibility = Visibility.Hidden;
            options.IsEnabled = true;
        }

        private void ComboBox_DropDownClosed(object sender, EventArgs e) {
            // This is the reverse of the mapping in Update: index 0 stores 1 and index 1 stores 0;
            // any other index stores nothing.
            int idx = cmbProtocol.SelectedIndex;
            if(idx == 0) {
                Settings.setInt("protocol", 1);
            } else if (idx == 1) {
                Settings.setInt("protocol", 0);
            }

            UpdateItems();
        }

        /// <summary>
        /// Index 1 shows the SoftEther grid and collapses the OpenVPN one; any other index does the
        /// opposite.
        /// </summary>
        public void UpdateItems() {
            //show relevant items
            if (cmbProtocol.SelectedIndex == 1) {
                //this is SoftEther
                grdSoftEther.Visibility = Visibility.Visible;
                grdOpenVPN.Visibility = Visibility.Collapsed;
            } else {
                //this is OpenVPN
                grdSoftEther.Visibility = Visibility.Collapsed;
                grdOpenVPN.Visibility = Visibility.Visible;
            }
        }

        private void cmbSoftEtherPort_DropDownClosed(object sender, EventArgs e) {
            // The item text must be a bare integer; both the number and the index are saved so
            // that Update can restore the selection.
            int newport = int.Parse((string)((ComboBoxItem)cmbSoftEtherPort.SelectedItem).Content);
            Console.WriteLine("Set port to ");
            Console.WriteLine(newport);
            Settings.setInt("softEtherPortNum", newport);
            Settings.setInt("softEtherPortIdx", cmbSoftEtherPort.SelectedIndex);
        }

        private void cmbOpenVpnPort_DropDownClosed(object sender, EventArgs e) {
            // Only the text before the first space is parsed, so an item reading "443 x" stores
            // 443.
            int newport = int.Parse(((string)((ComboBoxItem)cmbOpenVpnPort.SelectedItem).Content).Split(' ')[0]);
            Console.WriteLine("Set port to ");
            Console.WriteLine(newport);
            Settings.setInt("openVpnPortNum", newport);
            Settings.setInt("openVpnPortIdx", cmbOpenVpnPort.SelectedIndex);
        }

        private void cmbOpenVpnProto_DropDownClosed(object sender, EventArgs e) {
            // The protocol text is saved in lower case, alongside its index, which Update
            // restores.
            string proto = (string)((ComboBoxItem)cmbOpenVpnProto.SelectedItem).Content;
            Settings.setString("openVpnProto", proto.ToLower());
            Settings.setInt("openVpnProtoIdx", cmbOpenVpnProto.SelectedIndex);
        }
    }
}
