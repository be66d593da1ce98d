/*
 * Shows a searchable, sortable list of SelectorItem controls for locations, grouped under title
 * labels, and turns clicks on them into connection requests. Callers fill it with AddTitle and
 * AddItem and empty it with ClearItems, and both lists are kept alongside grid's children so items
 * can later be removed or reordered. A mouse press records its target in itemMouseDown or
 * connectMouseDown, and a release counts only on that same target. A counted release while
 * disconnected hands the location to the main window's main page; while connected it opens the
 * dialog, whose Yes button sets doReconnect and disconnects. While the dialog is visible the mouse
 * handlers return at once, and PopUpAbove and PopDown animate the control over its siblings and
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace GalneFen
{
    /// <summary>
    /// Interaction logic for Selector.xaml
    /// </summary>
    public partial class Selector : UserControl
    {
        /// <summary>
        /// The parent panel's width and the anchor's top margin, saved by PopUpAbove so PopDown can
        /// animate back to them.
        /// </summary>
        double originalWidth = 0;
        double originalTop = 0;
        /// <summary>
        /// PopUpAbove sets this and PopDown clears it as soon as the animations start, not when
        /// they finish.
        /// </summary>
        public bool shown = false;
        /// <summary>
        /// Duration in milliseconds of every pop-up, pop-down and sibling fade animation.
        /// </summary>
        private double transitionTime = 400;
        /// <summary>
        /// Kept apart from grid's children so that sorting, filtering and clearing touch only items
        /// and titles, not other children.
        /// </summary>
        private List<SelectorItem> items;
        private List<Label> titles;
        /// <summary>
        /// Element that got the last left press. A release acts only when it lands on that same
        /// element, and leaving the element clears it, so a press dragged off and released
        /// elsewhere does nothing.
        /// </summary>
        private SelectorItem itemMouseDown = null;
        private SelectorItem connectMouseDown = null;
        /// <summary>
        /// Location picked while already connected, held by ShowDialog until btnYes_Click uses it.
        /// </summary>
        private Location reconnectLocation = null;

        public Selector()
        {
            // InitializeComponent runs before the lists exist, so any handler raised during it
            // sees items as null; resort checks for that.
            InitializeComponent();
            items = new List<SelectorItem>();
            titles = new List<Label>();
        }

        public void AddTitle(string t)
        {
            Label title = new Label();
            title.Content = t;
            title.VerticalAlignment = VerticalAlignment.Top;
            title.Height = double.NaN;
            title.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#336390"));
            title.FontSize = 14;
            title.HorizontalContentAlignment = HorizontalAlignment.Left;
            title.FontWeight = FontWeights.Bold;
            title.Padding = new Thickness(10, 8, 0, 8);
            // Tracked in titles so ClearItems can remove it; sorting moves only items and leaves
            // titles in place.
            titles.Add(title);
            grid.Children.Add(title);
        }

        public SelectorItem AddItem(Location location)
        {
            SelectorItem control = new SelectorItem(this, location);
            // The order of AddItem calls is the order sortByDefault restores.
            grid.Children.Add(control);
            items.Add(control);

            // The grid's Tag carries its item so the shared handler can tell which location's star
            // was clicked.
            control.imgFavouriteGrid.MouseLeftButtonUp += ImgFavouriteGrid_MouseLeftButtonUp;
            control.imgFavouriteGrid.Tag = control;
            control.MouseLeftButtonUp += selectorItem_MouseLeftButtonUp;
            control.imgFavouriteGrid.MouseLeftButtonDown += ImgFavouriteGrid_MouseLeftButtonDown;
            control.MouseLeftButtonDown += selectorItem_MouseLeftButtonDown;
            control.MouseLeave += selectorItem_MouseLeave;

            return control;
        }

        public SelectorItem AddItem(Location location, string title, string description, string icon)
        {
            SelectorItem control = new SelectorItem(this, location, title, description, icon);
            grid.Children.Add(control);
            items.Add(control);

            // This constructor marks the item as streaming, and such items get no star toggle;
            // their Update hides the favourite grid.
            control.MouseLeftButtonUp += selectorItem_MouseLeftButtonUp;
            control.imgFavouriteGrid.MouseLeftButtonDown += ImgFavouriteGrid_MouseLeftButtonDown;
            control.MouseLeftButtonDown += selectorItem_MouseLeftButtonDown;
            control.MouseLeave += selectorItem_MouseLeave;

            return control;
        }

        private void ImgConnectGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            // A visible dialog makes the list modal, so the mouse handlers ignore input until Yes
            // or No hides it.
            if (dialog.Visibility == Visibility.Visible) return;
            Grid g = (Grid)sender;
            SelectorItem i = (SelectorItem)g.Tag;

            // Connected locations keep their own background and never take the pressed state.
            if (i.location.connected) return;
            g.Background = new SolidColorBrush(Colors.Transparent);

            // Leaving cancels the pending press, so releasing after re-entering does not connect.
            connectMouseDown = null;
        }

        private void ImgConnectGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (dialog.Visibility == Visibility.Visible) return;
            Grid g = (Grid)sender;
            SelectorItem i = (SelectorItem)g.Tag;

            if (i.location.connected) return;
            MainWindow mw = (MainWindow)Application.Current.MainWindow;

            g.Background = new SolidColorBrush(Colors.Transparent);

            // Only a press and a release on the same grid count as a click.
            if (connectMouseDown == i)
            {
                // When disconnected, this shows the main page, sets its target and connects right
                // away; otherwise it asks first through the dialog.
                if (mw.status == MainWindow.ConnectionStatus.Disconnected)
                {
                    mw.mainContentPage.fraPages.Navigate(mw.mainContentPage.mainPage);
                    mw.mainContentPage.mainPage.SetConnectLocation(i.location);
                    mw.DoConnect();
                }
                else
                {
                    ShowDialog(i.location);
                }
            }
        }

        private void ImgConnectGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dialog.Visibility == Visibility.Visible) return;
            Grid g = (Grid)sender;
            SelectorItem i = (SelectorItem)g.Tag;

            if (i.location.connected) return;
            // Marked handled so that the left-press handlers of elements containing this grid do
            // not also run.
            connectMouseDown = i;
            g.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD"));
            e.Handled = true;
        }

        private void selectorItem_MouseLeave(object sender, MouseEventArgs e)
        {
            if (dialog.Visibility == Visibility.Visible) return;
            SelectorItem i = (SelectorItem)sender;
            if (i.location.connected) return;
            // Leaving resets the pressed highlight and cancels the pending click.
            i.Background = new SolidColorBrush(Colors.Transparent);
            itemMouseDown = null;
        }

        private void selectorItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dialog.Visibility == Visibility.Visible) return;
            SelectorItem i = (SelectorItem)sender;
            if (i.location.connected) return;
            i.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD"));
            itemMouseDown = i;
        }

        private void ImgFavouriteGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dialog.Visibility == Visibility.Visible) return;
            // Handled so that a press on the star never reaches the item's own press handler.
            // itemMouseDown stays unset, so the release that follows does not select the location.
            e.Handled = true;
        }

        public SelectorItem FindSelectorItem(int cityId)
        {
            // Linear scan that returns the first item whose city_id matches, or null when none
            // does.
            foreach (var s in items)
            {
                if (s.location.city_id == cityId) return s;
            }
            return null;
        }

        private void ImgFavouriteGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (dialog.Visibility == Visibility.Visible) return;
            Grid g = (Grid)sender;
            SelectorItem i = (SelectorItem)g.Tag;
            // Flip the flag and redraw the star before rebuilding the saved list.
            i.location.favourite = !i.location.favourite;
            i.Update();
            List<string> favs = new List<string>();
            // Every favourite item is written, including ones hidden by the search filter; for
            // example, ids 12 and 40 are saved as "12,40".
            foreach (var s in items)
            {
                if (s.location.favourite)
                {
                    favs.Add(s.location.city_id.ToString());
                }
            }

            // OpenSubKey returns null when the key is missing, and then nothing is saved;
            // Settings.key would create the key instead.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true))
            {
                if (key != null)
                    key.SetValue("favourites", string.Join(",", favs));
            }
        }

        private void selectorItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectorItem i = (SelectorItem)sender;
            if (dialog.Visibility == Visibility.Visible) return;
            if (i.location.connected) return;
            i.Background = new SolidColorBrush(Colors.Transparent);

            // The release counts only when the press began on this item. While disconnected it
            // only sets the main page's target, without navigating or connecting, and streaming
            // items also pass their title and icon.
            if (i == itemMouseDown)
            {
                MainWindow mw = (MainWindow)Application.Current.MainWindow;
                if (mw.status == MainWindow.ConnectionStatus.Disconnected)
                {
                    if (i.isStreaming) {
                        mw.mainContentPage.mainPage.SetConnectLocation(i.location, i.sTitle, i.sIcon);
                    }
                    else {
                        mw.mainContentPage.mainPage.SetConnectLocation(i.location, "", "");                        
                    }
                }
                else
                {
                    ShowDialog(i.location);
                }
            }
        }

        public void ClearItems()
        {
            // Item and title controls are taken off grid before their lists are emptied; any other
            // children of grid stay.
            foreach (var c in items)
            {
                grid.Children.Remove(c);
            }
            items.Clear();
            foreach (var t in titles)
            {
                grid.Children.Remove(t);
            }
            titles.Clear();
        }

        public void sortByDefault()
        {
            // Re-adding in list order appends the items after every remaining child, such as
            // titles, in AddItem order.
            foreach (var c in items) grid.Children.Remove(c);
            foreach (var c in items) grid.Children.Add(c);
        }

        public void sortByPing()
        {
            foreach (var c in items) grid.Children.Remove(c);
            // OrderBy is stable, so equal pings keep their list order. Pings of 40, 999999 and 12
            // come out as 12, 40, 999999, which puts the 999999 entries that SelectorItem shows as
            // "-" after these.
            foreach (var c in items.OrderBy(i => i.location.pingTime)) grid.Children.Add(c);
        }

        public void PopUpAbove(Control c)
        {
            // Start at zero height and transparent at the anchor control's top, as wide as its
            // parent panel, then grow to the parent's height and slide up to a top margin of zero.
            Height = 0;
            Opacity = 0;
            Visibility = Visibility.Visible;
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            // Saved for PopDown, which animates back to this top and width.
            originalTop = c.Margin.Top;
            originalWidth = ((Panel)c.Parent).ActualWidth;
            Margin = new Thickness(0, c.Margin.Top, 0, 0);
            VerticalAlignment = VerticalAlignment.Top;
            Width = ((Panel)c.Parent).ActualWidth;
            HorizontalAlignment = HorizontalAlignment.Left;

            BeginAnimation(HeightProperty, new DoubleAnimation(((Panel)c.Parent).ActualHeight, TimeSpan.FromMilliseconds(transitionTime)));
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(transitionTime)));
            BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(new Thickness(0, 0, 0, 0), TimeSpan.FromMilliseconds(transitionTime)));

            // Fade out every sibling in this control's own parent so that only the selector
            // remains visible.
            foreach (var ch in ((Panel)(Parent)).Children)
            {
                if (ch != this)
                    ((FrameworkElement)ch).BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(transitionTime)));
            }
            shown = true;
        }

        public void PopDown()
        {
            // Reverse of PopUpAbove. Visibility stays Visible, and the control ends at zero height
            // and zero opacity.
            BeginAnimation(WidthProperty, new DoubleAnimation(originalWidth, TimeSpan.FromMilliseconds(transitionTime)));
            BeginAnimation(HeightProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(transitionTime)));
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(transitionTime)));
            BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(new Thickness(0, originalTop, 0, 0), TimeSpan.FromMilliseconds(transitionTime)));

            foreach (var ch in ((Panel)(Parent)).Children)
            {
                if (ch != this)
                    ((FrameworkElement)ch).BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(transitionTime)));
            }
            shown = false;
        }

        private void selectorControl_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // Cancel hides the dialog and leaves reconnectLocation as it was.
            dialog.Visibility = Visibility.Hidden;
        }

        private void ShowDialog(Location location)
        {
            reconnectLocation = location;
            // The resource key comes from the country, so "United Kingdom" becomes
            // "flag-united-kingdom"; FindResource throws when no such resource exists.
            imgFlag.Source = (ImageSource)Application.Current.FindResource("flag-" + location.country.Replace(" ", "-").ToLower());
            lblCity.Content = location.city;
            lblCountry.Content = location.country;
            dialog.Visibility = Visibility.Visible;
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mw = (MainWindow)Application.Current.MainWindow;
            dialog.Visibility = Visibility.Hidden;
            // doReconnect and the target location are both set before DoDisconnect is called, so
            // both are in place when the disconnect starts.
            mw.doReconnect = true;
            mw.mainContentPage.fraPages.Navigate(mw.mainContentPage.mainPage);
            mw.mainContentPage.mainPage.SetConnectLocation(reconnectLocation);
            mw.DoDisconnect();
        }

        private void pnlClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void TextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Case-insensitive substring match on city or country, so "uni" matches "United
            // States"; an empty box shows every item. Titles are never hidden.
            foreach (var i in items)
            {
                if (txtSearch.Text == "")
                {
                    i.Visibility = Visibility.Visible;
                }
                else
                {
                    Console.WriteLine(i.location.country);
                    if (i.location.city.ToUpper().Contains(txtSearch.Text.ToUpper()) || i.location.country.ToUpper().Contains(txtSearch.Text.ToUpper()))
                    {
                        i.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        i.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        public void resort(bool pingOnly)
        {
            Console.WriteLine("RESORT");
            // items is null only during InitializeComponent, when the combo box may already raise
            // SelectionChanged.
            if (items == null) return;
            // The choice is read from the selected ComboBoxItem's text, which must be exactly
            // "Location" or "Ping time"; any other text leaves the order as it is. With pingOnly
            // true, the location order is not rebuilt, since that order does not depend on pings.
            if ((string)((ComboBoxItem)cmbSort.SelectedValue).Content == "Location" && !pingOnly)
            {
                sortByDefault();
            }
            else if ((string)((ComboBoxItem)cmbSort.SelectedValue).Content == "Ping time")
            {
                sortByPing();
            }
        }

        private void btnSortDefault_Click(object sender, RoutedEventArgs e)
        {
            sortByDefault();
        }

        private void btnSortPing_Click(object sender, RoutedEventArgs e)
        {
            sortByPing();
        }

        private void cmbSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            resort(false);
        }
    }
}
