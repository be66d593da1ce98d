/*
 * Switches the frame fraPages between page objects built once as fields, so each page keeps its
 * state between visits. Most tab handlers refresh a page before showing it: location and favourite
 * selectors are refilled through mainPage.PopulateSelector, and the settings control is updated.
 * The support tab enables diagnostics from the main window's connection status. highlight swaps
 * tab images by building element and resource names from the tab number.
 */
namespace GalneFen
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Navigation;


    /// <summary>
    /// Interaction logic for MainContentPage.xaml
    /// </summary>
    public partial class MainContentPage : Page
    {
        /// <summary>
        /// The three LocationsPage fields are separate instances of one type, so each keeps its own
        /// selector and contents.
        /// </summary>
        public LocationsPage locationsPage = new LocationsPage();
        public LocationsPage favouritesPage = new LocationsPage();
        public LocationsPage streamingPage = new LocationsPage();
        public MainPage mainPage = new MainPage();
        public SettingsPage settingsPage = new SettingsPage();
        public SupportPage supportPage = new SupportPage();

        public MainContentPage()
        {
            this.InitializeComponent();

            // Refreshes the settings control once at construction; the fourth tab refreshes it
            // again on every visit.
            settingsPage.settingsControl.Update();
        }

        private void frame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
        }

        private void fraPages_Navigated(object sender, NavigationEventArgs e)
        {
        }

        public void goToLocations()
        {
            // Refills the locations selector from mainPage with the flag false; the favourites tab
            // makes the same call with true.
            mainPage.PopulateSelector(locationsPage.selector, false, "");
            this.fraPages.Navigate(locationsPage);
        }

        private void btnTab1_Click(object sender, RoutedEventArgs e)
        {
            this.fraPages.Navigate(mainPage);
        }

        public void highlight(int i)
        {
            // Resets all five tabs to grey, then marks tab i; i must be 1 to 5 to match the tImg1
            // to tImg5 elements.
            for (int count = 1; count <= 5; count++)
                setToGrey(count);

            setToBlue(i);
        }

        public void setToBlue(int n)
        {
            // n must name an existing element tImgN and resources tabImage-N-0 and tabImage-N-1;
            // if FindName returns null, setting Source throws. For example, setToBlue(3) loads
            // tabImage-3-1 into tImg3 at height 24.
            Image img = (Image)this.FindName("tImg"+n);
            img.Source = (ImageSource)Application.Current.FindResource("tabImage-"+n+"-1");
            img.Height = 24;
        }

        public void setToGrey(int n)
        {
           Image img = (Image)this.FindName("tImg"+n);
           img.Source = (ImageSource)Application.Current.FindResource("tabImage-"+n+"-0");
            img.Height = 20;
        }

        private void btnTab2_Click(object sender, RoutedEventArgs e)
        {
            mainPage.PopulateSelector(locationsPage.selector, false, "");
            this.fraPages.Navigate(locationsPage);
        }

        private void btnTab3_Click(object sender, RoutedEventArgs e)
        {
            mainPage.PopulateSelector(favouritesPage.selector, true, "");
            this.fraPages.Navigate(favouritesPage);
        }

        private void btnTab4_Click(object sender, RoutedEventArgs e)
        {
            settingsPage.settingsControl.Update();
            this.fraPages.Navigate(settingsPage);
        }

        private void btnTab5_Click(object sender, RoutedEventArgs e)
        {
            // Reads the connection status from the application's main window, which must be a
            // MainWindow or the cast throws.
            var window = ((MainWindow)Application.Current.MainWindow);
            // Diagnostics are enabled only while disconnected.
            if (window.status == MainWindow.ConnectionStatus.Disconnected)
            {
                supportPage.btnDiagnostics.IsEnabled = true;
            }
            else
            {
                supportPage.btnDiagnostics.IsEnabled = false;
            }

            this.fraPages.Navigate(supportPage);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The main page is the first page shown once this page loads.
            this.fraPages.Navigate(mainPage);
        }
    }
}
