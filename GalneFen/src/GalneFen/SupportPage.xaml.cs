/*
 * A support page whose diagnostics button opens a new, non-modal DiagnosticsWindow on every click.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalneFen {
    /// <summary>
    /// Interaction logic for SupportPage.xaml
    /// </summary>
    public partial class SupportPage : Page {
        public SupportPage() {
            InitializeComponent();
        }

        private void btnDiagnostics_Click(object sender, RoutedEventArgs e) {
            new DiagnosticsWindow().Show();
        }
    }
}
