/*
 * Hosts two tabs in the frame fraMain: settings and support. The window builds its own
 * SettingsPage and SupportPage, separate from any other instances. Each tab button first
 * highlights its tab image and then navigates to the page it keeps. Highlighting follows the same
 * naming pattern as the main tabs, using stabImage resources.
 */
namespace GalneFen
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        SettingsPage settingsPage;
        SupportPage supportPage;

        public SettingsWindow()
        {
            this.InitializeComponent();
        
            // The pages are created once and reused, so their state survives switching between
            // tabs.
            settingsPage = new SettingsPage();
            supportPage = new SupportPage();

            // The window opens on the settings tab with that tab highlighted.
            highlight(1);
            fraMain.Navigate(settingsPage);
        }

        public void highlight(int i)
        {
            // Only two tabs exist, so i must be 1 or 2. For example, highlight(2) gives tImg1 the
            // image stabImage-1-0 at height 20 and tImg2 the image stabImage-2-1 at height 24.
            for (int count = 1; count <= 2; count++)
                setToGrey(count);

            setToBlue(i);
        }

        public void setToBlue(int n)
        {
            Image img = (Image)this.FindName("tImg" + n);
            img.Source = (ImageSource)Application.Current.FindResource("stabImage-" + n + "-1");
            img.Height = 24;
        }

        public void setToGrey(int n)
        {
            Image img = (Image)this.FindName("tImg" + n);
            img.Source = (ImageSource)Application.Current.FindResource("stabImage-" + n + "-0");
            img.Height = 20;
        }

        private void btnTab1_Click(object sender, RoutedEventArgs e)
        {
            highlight(1);
            this.fraMain.Navigate(settingsPage);
        }

        private void btnTab2_Click(object sender, RoutedEventArgs e)
        {
            highlight(2);
            this.fraMain.Navigate(supportPage);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
