using Microsoft.Win32;
using System;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace GalneFen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private App()
        {
            AppDomain.CurrentDomain.FirstChanceException += (object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs eventArgs) =>
            {
            };

            string language = "en";

            // The WOW6432Node key is read only when the first key is absent. A missing key or
            // value leaves "en".
            RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\GalneFen");
            if (key != null)
            {
                // The cast assumes a string value; any other registry type throws here at startup.
                language = (string)key.GetValue("language");
                if (language == null)
                {
                    language = "en";
                }
            }
            else
            {
                key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\GalneFen");
                if (key != null)
                {
                    language = (string)key.GetValue("language");
                    if (language == null)
                    {
                        language = "en";
                    }
                }
            }

            // Underscores become hyphens, e.g. "pt_BR" becomes "pt-BR". An unknown name throws
            // CultureNotFoundException. The diagnostics window reads this culture for its language
            // tag.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(language.Replace('_', '-'));
        }

        /// <summary>
        /// Makes sure our socket is properly closed on exit. The main window runs this from its
        /// Closing event, on the UI thread while it is still Application.MainWindow; Shutdown
        /// raises that event too.
        /// </summary>
        internal void CloseRoutine()
        {
            MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;

            // Both sockets are closed whether or not the exit was clean, so both must be non-null
            // here.
            mainWindow.seSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
            mainWindow.seSocket.Close();
            mainWindow.ovpnSocket.Close();

            if (mainWindow.cleanExit == true)
            {
                //Do nothing special
            }
            else
            {
                //We are exiting without the use of the Disconnect button in the application
                //
                //We can either run all the Disconnect procedures, but this may leave the network
                //in an unexpected state, or we enable the killSwitch and then wait for either:
                //
                //1) the xml_parser to detect that the VPN has actually gone down, and reinstate the
                //    network via restore_routes and restore_dns, or
                //2) The user going to the GalneFen miniBar and clicking 'Disconnect' to do the same
                //
                if (mainWindow.status != GalneFen.MainWindow.ConnectionStatus.Disconnected)
                {
                    if (mainWindow.currentConnectionType == VPNType.OpenVPN)
                    {
                        mainWindow.doCmd("ovpn_disconnect");
                    }
                    else
                    {
                        mainWindow.conn.DisconnectAccount("galnefen");
                    }

                    //We use the killswitch as a proxy to ensure that the app
                    //will restore the network when it detects xml_parser called 'down'
                    //
                    //If this thing doesn't get restarted, we can still manually restore
                    //via GalneFen minibar because we will leave the PowerShell session running
                    //(See below the restore_routes and restore_dns calls)
                    Settings.setBool("killSwitchEnabled", true);
                }

                // Any state other than Disconnected has just turned the kill switch on. Routes and
                // DNS are restored here only when already Disconnected and the kill switch is off.
                if (!Settings.getBool("killSwitchEnabled"))
                {
                    mainWindow.doCmd("restore_routes");
                    mainWindow.doCmd("restore_dns");
                }
            }
        }
    }
}
