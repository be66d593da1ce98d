/*
 * Draws one row of the selector, either as a location or as a streaming entry. A location row
 * shows a flag, city, country, extra notes, a favourite star and the ping. A streaming row shows
 * its own title, description and icon. Both main constructors store the owning Selector, link the
 * location back to this row through location.selectorItem, and then call Update. Update rebuilds
 * every label from the current Location fields, so Selector calls it again after changing one of
 * them, such as the favourite flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GalneFen
{
    /// <summary>
    /// Interaction logic for SelectorItem.xaml
    /// </summary>
    public partial class SelectorItem : UserControl
    {
        public Location location;

        public string sTitle = "";
        public string sDescription = "";
        public string sIcon = "";
        /// <summary>
        /// Set only by the streaming constructor; it picks which layout Update draws.
        /// </summary>
        public bool isStreaming = false;

        public Selector selector;

        public SelectorItem()
        {
            InitializeComponent();
        }
        
        public SelectorItem(Selector selector, Location location)
        {
            InitializeComponent();
            this.location = location;
            this.selector = selector;
            // This back-reference lets code holding the Location reach its row.
            location.selectorItem = this;
            Update();
        }

        public SelectorItem(Selector selector, Location location, string title, string description, string icon)
        {
            InitializeComponent();
            this.location = location;
            location.selectorItem = this;
            this.sTitle = title;
            this.sDescription = description;
            this.sIcon = icon;
            this.isStreaming = true;
            this.selector = selector;
            Update();
        }

        public void Update()
        {
            // Streaming rows hide the favourite grid, city and ping, and sIcon names the image
            // resource directly.
            if (isStreaming)
            {
                this.imgFavouriteGrid.Visibility = Visibility.Collapsed;
                this.lblCity.Visibility = Visibility.Collapsed;
                this.lblCountry.Content = this.sTitle;
                this.pingPanel.Visibility = Visibility.Collapsed;
                this.lblExtra.Content = this.sDescription;
                this.imgFlag.Source = (ImageSource)FindResource(this.sIcon);
            }
            else
            {
                // The flag key is "flag-" plus the lower-cased country with spaces turned into
                // hyphens, the same key Selector.ShowDialog builds.
                this.imgFlag.Source = (ImageSource)FindResource("flag-" + location.country.ToLower().Replace(' ', '-'));
                this.lblCity.Content = location.city;
                this.lblCountry.Content = location.country;
                this.lblExtra.Content = "";
                // Notes are joined with ", ", so a connected streaming-type location shows the
                // Streaming string followed by ", Currently Connected".
                if (location.type == "streaming") this.lblExtra.Content += (((string)lblExtra.Content == "" ? "" : ", ") + Properties.Strings.Streaming);
                if (location.connected) this.lblExtra.Content += (((string)lblExtra.Content == "" ? "" : ", ") + "Currently Connected");
                // The star is yellow for favourites, black for connected non-favourites and white
                // otherwise.
                if (location.favourite)
                {
                    this.imgFavourite.Source = (ImageSource)FindResource("imgStarYellow");
                }
                else
                {
                    if (location.connected)
                        this.imgFavourite.Source = (ImageSource)FindResource("imgStarBlack");
                    else this.imgFavourite.Source = (ImageSource)FindResource("imgStarWhite");
                }
                if ((string)this.lblExtra.Content == "")
                {
                    this.lblExtra.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.lblExtra.Visibility = Visibility.Visible;
                }
                // A ping of 999999 is shown as "-"; any other value is shown like "42 ms".
                this.lblPing.Content = location.pingTime == 999999 ? "-" : location.pingTime.ToString() + " ms";
            }
        }

        public void SetConnected()
        {

        }

        private void imgFavouriteGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
