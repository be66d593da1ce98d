using System.Windows;
using System.Windows.Controls;

namespace GalneFen {
    /// <summary>
    /// Interaction logic for FeatureSetting.xaml
    /// </summary>
    public partial class FeatureSetting : UserControl {
        private string shortname;

        /// <summary>
        /// One feature from the features list; a toggle stores the choice under its short name.
        /// </summary>
        public FeatureSetting(string shortname, string name, bool isOn) {
            InitializeComponent();
            this.shortname = shortname;
            lblName.Text = name;
            chkFeature.setChecked(isOn, true);
        }

        private void chkFeature_Changed(object sender, RoutedEventArgs e) {
            Settings.setBool(shortname, chkFeature.isChecked);
        }
    }
}
