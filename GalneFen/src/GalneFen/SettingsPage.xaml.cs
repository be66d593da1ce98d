/*
 * Settings page with a button that opens a DiagnosticsWindow and a button that sends "fix_tap"
 * through the main window's doCmd.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalneFen {
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    public partial class SettingsPage : Page {
        public SettingsPage() {
            InitializeComponent();
        }

        private void btnDiagnostics_Click(object sender, RoutedEventArgs e) {
            new DiagnosticsWindow().Show();
        }

        private void btnFixTap_Click(object sender, RoutedEventArgs e) {
            var mWindow = (MainWindow)Application.Current.MainWindow;
            this.btnFixTap.IsEnabled = false;
            // The button stays disabled while doCmd runs and is enabled again once it returns.
            mWindow.doCmd("fix_tap");
            this.btnFixTap.IsEnabled = true;
        }
    }
}
