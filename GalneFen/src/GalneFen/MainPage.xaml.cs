/*
 * Drives the main connection page. It shows the kill-switch and update banners from stored flags,
 * checks a published version file every ten minutes, and refreshes the location list every five
 * minutes for business accounts. Location data is shown first from a JSON copy cached in the
 * current user's registry key, then replaced from the API. updateLocationsFromJSON rebuilds the
 * shared locations list, and PopulateSelector fills the selector lists from that list, the
 * registry favourites and the window's bestCityId. Web results arrive in completion handlers that
 * update controls directly, and the page reaches MainWindow through Application.Current.MainWindow
 * for the API key, connection status and connect or disconnect calls.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Threading;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using GalneFen.Properties;
using System.Reflection;
using System.Windows.Threading;

namespace GalneFen
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// Shared list rebuilt by updateLocationsFromJSON. Each city appears once per non-streaming
        /// type, so one city_id can map to several entries.
        /// </summary>
        public List<Location> locations;

        /// <summary>
        /// Calls checkForUpdates every ten minutes once started in the constructor.
        /// </summary>
        private DispatcherTimer updateTimer = new DispatcherTimer();
        /// <summary>
        /// Requests a location refresh every five minutes, but the tick handler acts only for
        /// business accounts.
        /// </summary>
        private DispatcherTimer locationUpdateTimer = new DispatcherTimer();

        /// <summary>
        /// Window reference used by the handlers below. Most methods reassign it from
        /// Application.Current.MainWindow before use, and Page_Loaded sets it for the click
        /// handlers that do not.
        /// </summary>
        MainWindow mainWindow;
        bool ipWorking = false;
        /// <summary>
        /// Temp path of the downloaded installer. It is set when the download starts and read by
        /// UpdateDownloadCompleted to launch the file.
        /// </summary>
        private string installerPath;

        public MainPage ()
        {
            InitializeComponent();
            
            locations = new List<Location>();

            // Restores the kill-switch banner across restarts; it stays until btnReenable_Click
            // clears the stored flag.
            if (Settings.getBool("killSwitchActivated")) {
                gridKillSwitch.Visibility = Visibility.Visible;
            }

            // An update found earlier is shown at once, without waiting for the network check.
            if (Settings.getBool("updateAvailable")) {
                updateBlock.Visibility = Visibility.Visible;
            }

            updateTimer.Tick += UpdateTimer_Tick;
            // TimeSpan takes hours, minutes and seconds here, so this is ten minutes.
            updateTimer.Interval = new TimeSpan(0, 10, 0);
            updateTimer.Start();

            locationUpdateTimer.Tick += LocationUpdateTimer_Tick;
            locationUpdateTimer.Interval = new TimeSpan(0, 5, 0);
            locationUpdateTimer.Start();

            // Runs one check immediately, because the timer's first tick only comes after a full
            // interval.
            checkForUpdates();
        }

        /// <summary>
        /// This timer refreshes locations only when the window reports a business account;
        /// otherwise the current list is kept.
        /// </summary>
        private void LocationUpdateTimer_Tick (object sender, EventArgs e)
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;
            if (mainWindow.isBusiness) {
                Console.WriteLine("=== IS BUSINESS - GETTING LOCATIONS");
                PopulateLocations();
            }
            else {
                Console.WriteLine("=== IS NOT BUSINESS - NOT GETTING LOCS");
            }

        }

        private void UpdateTimer_Tick (object sender, EventArgs e)
        {
            checkForUpdates();
        }

        /// <summary>
        /// Starts an asynchronous fetch of the published version JSON, whose answer is handled in
        /// UpdateCheckCompleted. Once an update has been flagged, later checks return at once until
        /// the flag is cleared, for example when the user starts the download.
        /// </summary>
        public void checkForUpdates ()
        {
            if (Settings.getBool("updateAvailable")) {
                return;
            }

            using (WebClient client = new WebClient()) {
                client.Headers.Add("Content-Type", "application/json");
                client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(UpdateCheckCompleted);
                client.DownloadDataAsync(new Uri("https://downloads.example/installers/windows_version.json"));
            }
        }

        /// <summary>
        /// Compares the running assembly's file version with the version field of the downloaded
        /// JSON. A network error, unparsable JSON or a missing version field leaves both the flag
        /// and the banner as they were.
        /// </summary>
        private void UpdateCheckCompleted (object sender, DownloadDataCompletedEventArgs e)
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;

            if (e.Error == null) {
                string responseInString = Encoding.UTF8.GetString(e.Result);

                dynamic json;
                try {
                    json = JsonConvert.DeserializeObject(responseInString);
                }
                catch (JsonException) {
                    return;
                }

                Console.WriteLine("UPDATE DATA:");
                Console.WriteLine(json);

                string version = json.version;

                if (version == null) {
                    return;
                }

                string oldVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                Console.WriteLine("OLD: " + oldVersion + ", NEW: " + version);
                Version version1 = new Version(oldVersion);
                Version version2 = new Version(version);

                if(version1.CompareTo(version2) < 0) {
                    Console.WriteLine("version2 is greater");
                    // Persisting the flag stops later timer ticks from checking again, and makes
                    // the banner show on the next start.
                    Settings.setBool("updateAvailable", true);
                    updateBlock.Visibility = Visibility.Visible;
                    mainWindow.ShowNotification("An update for the GalneFen Windows app is available");
                }
                else {
                    // An equal or older published version clears the flag and hides the banner.
                    Settings.setBool("updateAvailable", false);
                    updateBlock.Visibility = Visibility.Hidden;
                }
            }
        }


        /// <summary>
        /// Animates both gradient stops to green over 300 ms. MakeBlue animates the same two stops
        /// to blue, so callers switch the background by calling one or the other.
        /// </summary>
        public void MakeGreen ()
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;
            
            gradTop.BeginAnimation(GradientStop.ColorProperty, new ColorAnimation(Color.FromRgb(0, 232, 136), TimeSpan.FromMilliseconds(300)));
            gradBottom.BeginAnimation(GradientStop.ColorProperty, new ColorAnimation(Color.FromRgb(0, 186, 109), TimeSpan.FromMilliseconds(300)));
        }

        public void MakeBlue ()
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;

            gradTop.BeginAnimation(GradientStop.ColorProperty, new ColorAnimation(Color.FromRgb(51, 203, 253), TimeSpan.FromMilliseconds(300)));
            gradBottom.BeginAnimation(GradientStop.ColorProperty, new ColorAnimation(Color.FromRgb(23, 156, 251), TimeSpan.FromMilliseconds(300)));
        }

        /// <summary>
        /// Shows the cached list at once, then requests a fresh list with the window's API key,
        /// which PopulateLocationsCompleted applies and caches. If the registry key does not exist,
        /// both the loading placeholder and the cache are skipped and only the network request
        /// runs.
        /// </summary>
        public void PopulateLocations ()
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;
            
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
            if (key != null) {
                // With no remembered location, the dropdown shows loading text and no flag until a
                // list is applied.
                if (key.GetValue("lastConnected") == null) {
                    locationDropdown.lblLocation.Text = Strings.LoadingLocations;
                    locationDropdown.imgFlag.Source = null;
                }
                if (key.GetValue("locationCache") != null) {
                    string locationCache = (string)key.GetValue("locationCache");
                    updateLocationsFromJSON(locationCache);
                }
                key.Close();
            }

            using (WebClient client = new WebClient()) {
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("X-Api-Key", mainWindow.apiKey);
                client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(PopulateLocationsCompleted);
                client.DownloadDataAsync(new Uri("https://api.service.example/api/locations"));
            }
        }

        /// <summary>
        /// Width is changed together with visibility because Hidden still reserves layout space.
        /// Setting the width to 0 makes the hidden spinner take none.
        /// </summary>
        public void showLoading ()
        {
            imgWait.Width = 30;
            imgWait.Visibility = Visibility.Visible;
        }

        public void hideLoading ()
        {
            imgWait.Visibility = Visibility.Hidden;
            imgWait.Width = 0;
        }

        /// <summary>
        /// On a network error, a background thread waits 10 seconds and then calls
        /// PopulateLocations on the UI thread through Dispatcher.Invoke, since that method touches
        /// controls. This repeats every 10 seconds while requests keep failing. A response is
        /// written to the registry cache only when it parsed.
        /// </summary>
        private void PopulateLocationsCompleted (object sender, DownloadDataCompletedEventArgs e)
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;

            if (e.Error != null) {
                new Thread(() => {
                    Thread.Sleep(10000);
                    Dispatcher.Invoke(new Action(() => {
                        PopulateLocations();
                    }));

                }).Start();

                return;
            }

            string responseInString = Encoding.UTF8.GetString(e.Result);

            if (updateLocationsFromJSON(responseInString)) {

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
                key.SetValue("locationCache", responseInString);
                key.Close();
            }
        }

        /// <summary>
        /// Rebuilds the locations list from JSON holding a data array of regions, each with cities,
        /// then chooses the dropdown entry and refills the locations page selector. Returns false
        /// only when the text is not valid JSON.
        /// </summary>
        private bool updateLocationsFromJSON (string responseInString)
        {
            dynamic json;
            try {
                json = JsonConvert.DeserializeObject(responseInString);
            }
            catch (JsonReaderException) {
                return false;
            }

            Location lastConnected = null;

            // Cleared only after parsing succeeds, so invalid JSON keeps the previous list.
            locations.Clear();
            
            // Streaming is disabled when any region says so.
            Settings.setBool("disableStreaming", false);
            foreach(var region in json.data) {

                // A region without the field leaves the flag alone, and only the value "1" sets
                // it.
                if (region.disableStreaming != null && region.disableStreaming == "1") {
                    Settings.setBool("disableStreaming", true);
                }

                foreach (var city in region.cities) {
                    // Each city gets one Location per listed type, with "streaming" dropped, and a
                    // city with no types array counts as "normal". Example: types
                    // ["normal","streaming"] yields a single normal entry, and a city listing only
                    // streaming yields none.
                    List<string> cityTypes = new List<string>();
                    if (city.types != null) {
                        foreach (string type in city.types) {
                            if(type != "streaming") {
                                cityTypes.Add(type);
                            }
                        }
                    }
                    else {
                        cityTypes.Add("normal");
                    }
                    
                    foreach (string cityType in cityTypes) {
                        Console.WriteLine("BEST NODE");
                        // Empty when the city has no bestNode, otherwise that node's ip field.
                        string bestNode = "";
                        if (city.bestNode != null) {
                            bestNode = city.bestNode.ip;
                        }

                        Location loc = new Location(
                            (string)region.name,
                            (string)city.name,
                            (int)city.id,
                            false,
                            false,
                            false,
                            cityType,
                            bestNode
                        );

                        // Only the normal-type entry of the window's bestCityId becomes the
                        // preferred default for the dropdown.
                        if (city.id == ((MainWindow)Application.Current.MainWindow).bestCityId && cityType == "normal") {
                            lastConnected = loc;
                        }

                        locations.Add(loc);
                    }
                }
            }

            Location defaultLoc;
            if (lastConnected != null) {
                defaultLoc = lastConnected;
            }
            else {
                // Without that match the first entry is used. First throws
                // InvalidOperationException when the list is empty, for example when the data
                // array holds no cities.
                defaultLoc = locations.First();
            }

            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
            // The dropdown is set only when no location was remembered, or when an id was
            // remembered without lastConnectedCity. In every other case it is left unchanged.
            if (key != null && key.GetValue("lastConnected") == null) {
                locationDropdown.SetDetails(defaultLoc.country, defaultLoc.city, defaultLoc.city_id, defaultLoc.type);
            }
            else if (key != null && key.GetValue("lastConnected") != null && key.GetValue("lastConnectedCity") == null) {
                // The remembered id is unboxed as an int, so it has to be stored as a DWORD. The
                // loop keeps the last entry with that id, so for a multi-type city the last listed
                // type wins, and an unknown id keeps the default chosen above.
                int lastConnectedId = (int)key.GetValue("lastConnected");
                foreach(Location loc in locations) {
                    if(loc.city_id == lastConnectedId) {
                        defaultLoc = loc;
                    }
                }
                // Title and icon are read from the registry as stored and may be null.
                locationDropdown.SetDetails(defaultLoc.country, defaultLoc.city, defaultLoc.city_id, defaultLoc.type, (string)key.GetValue("lastConnectedTitle"), (string)key.GetValue("lastConnectedIcon"));
            }
            if (key != null) {
                key.Close();
            }
            // Refills the locations page selector in its plain mode, with no favourites filter and
            // no type filter.
            PopulateSelector(mainWindow.mainContentPage.locationsPage.selector, false);
            
            return true;
        }
        
        /// <summary>
        /// Clears the selector and its search text, then refills it in one of three modes: a fixed
        /// streaming catalogue when type is "streaming", the favourites when favourites is true, or
        /// else all locations, optionally limited to one type. First it marks each location's
        /// favourite and best flags from the registry and bestCityId. If the registry key is
        /// missing, those flags keep their old values and no best entry is pinned.
        /// </summary>
        public void PopulateSelector (Selector selector, bool favourites, string type = "")
        {
            selector.txtSearch.Text = "";
            selector.ClearItems();

            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
            Location bestLocation = null;

            if (key != null) {
                string favouritesList = (string)key.GetValue("favourites");
                if (favouritesList == null) {
                    favouritesList = "";
                }
                // favourites is a comma-separated list of city ids. An empty value splits into one
                // empty string that matches no id. Example: "7,50" marks every entry of any type
                // for cities 7 and 50.
                string[] favs = favouritesList.Split(',');
                foreach (Location location in locations) {
                    location.favourite = favs.Contains(location.city_id.ToString());
                    // Every type of the best city gets best set, and bestLocation ends up as the
                    // last of them in list order.
                    if (location.city_id == ((MainWindow)Application.Current.MainWindow).bestCityId) {
                        location.best = true;
                        bestLocation = location;
                    }
                }
                key.Close();
            }

            // This mode ignores the locations list and adds service entries built on three
            // hard-coded locations, each reused for several services.
            if (type == "streaming") {
                selector.grdNoFavourites.Visibility = Visibility.Collapsed;

                Location us = new Location("United States", "New York City", 11, false, false, false, "streaming", "");
                Location uk = new Location("United Kingdom", "London", 7, false, false, false, "streaming", "");
                Location au = new Location("Australia", "Sydney", 50, false, false, false, "streaming", "");

                selector.AddItem(uk, "Netflix (UK)", "Use your Netflix account to get UK content", "streaming-netflix-uk");
                selector.AddItem(us, "Netflix (US)", "Use your Netflix account to get US content", "streaming-netflix-us");
                selector.AddItem(au, "Netflix (Australia)", "Use your Netflix account to get Australia content", "streaming-netflix-au");

                selector.AddItem(uk, "Disney+ (UK)", "Use your Disney+ account to get UK content", "streaming-disney-plus-uk");
                selector.AddItem(us, "Disney+ (US)", "Use your Disney+ account to get US content", "streaming-disney-plus-us");
                selector.AddItem(au, "Disney+ (Australia)", "Use your Disney+ account to get Australia content", "streaming-disney-plus-au");

                selector.AddItem(uk, "BBC iPlayer", "Register at bbc.co.uk to access BBC content for free", "streaming-bbc-iplayer");
                selector.AddItem(uk, "ITV Hub", "Register at itv.com to access ITV content for free", "streaming-itv-hub");
                selector.AddItem(us, "HBO Now", "Subscribe at hbonow.com for HBO content", "streaming-hbo-now");
                selector.AddItem(us, "CBS", "Subscribe at cbs.com to watch CBS content", "streaming-cbs");
                selector.AddItem(au, "ABC iView (Australia)", "Watch your favourite ABC content", "streaming-abc-iview");
                selector.AddItem(au, "10 Play (Australia)", "Subscribe at 10play.com.au to watch for free", "streaming-10play");
                selector.AddItem(au, "9 Now (Australia)", "Subscribe at 9now.com.au to watch for free", "streaming-9now");
                selector.AddItem(au, "7 Plus (Australia)", "Subscribe at 7plus.com.au to watch for free", "streaming-7plus");
                selector.AddItem(au, "SBS On Demand (Australia)", "Subscribe at sbs.com.au to watch for free", "streaming-sbs");
                selector.AddItem(au, "Stan (Australia)", "Sign up at stan.com.au", "streaming-stan");
                selector.AddItem(au, "Kayo Sport (Australia)", "Sign up at kayosports.com.au", "streaming-kayo");
                selector.AddItem(au, "Foxtel (Australia)", "Sign up at foxtel.com.au", "streaming-foxtel");
                selector.AddItem(au, "10 All Access (Australia)", "Sign up at tenallaccess.com.au", "streaming-10-all-access");

                selector.AddItem(uk, "YouTube Premium (UK)", "Subscribe at youtube.com for UK YouTube content", "streaming-youtube-premium-uk");
                selector.AddItem(us, "YouTube Premium (US)", "Subscribe at youtube.com for US YouTube content", "streaming-youtube-premium-us");
                selector.AddItem(au, "YouTube Premium (Australia)", "Subscribe at youtube.com for Australia YouTube content", "streaming-youtube-premium-au");

                selector.AddItem(uk, "Other streaming service (UK)", "Enjoy your favourite UK streaming service", "streaming-other-uk");
                selector.AddItem(us, "Other streaming service (US)", "Enjoy your favourite US streaming service", "streaming-other-us");
                selector.AddItem(au, "Other streaming service (Australia)", "Enjoy your favourite Australia streaming service", "streaming-other-au");
            }
            else if (favourites) {
                // Favourites are sorted by country, then city, then type. The empty-state panel
                // shows only when none are marked.
                bool noFavourites = true;
                foreach (Location location in locations.Where(lo => lo.favourite).OrderBy(lo => lo.country).ThenBy(lo => lo.city).ThenBy(lo => lo.type).ToList()) {
                    noFavourites = false;
                    selector.AddItem(location);
                }

                if (noFavourites) {
                    selector.grdNoFavourites.Visibility = Visibility.Visible;
                }
                else {
                    selector.grdNoFavourites.Visibility = Visibility.Collapsed;
                }
                selector.resort(false);
            }
            else {
                selector.grdNoFavourites.Visibility = Visibility.Collapsed;
                // In plain mode, connected entries go first, then the best entry, then the rest
                // sorted by country, city and type. Connected and best entries are excluded from
                // the rest so that none appears twice.
                if (type == "") {
                    foreach (Location location in locations.Where(lo => lo.connected).ToList()) {
                        selector.AddItem(location);
                    }
                }

                List<Location> locationsToAdd = locations;

                if (type == "") {
                    locationsToAdd = locationsToAdd.Where(lo => !lo.connected && !lo.best).OrderBy(lo => lo.country).ThenBy(lo => lo.city).ThenBy(lo => lo.type).ToList();
                }
                else {

                    // With a type filter the whole list is only sorted here, and the loop below
                    // does the filtering.
                    locationsToAdd = locationsToAdd.OrderBy(lo => lo.country).ThenBy(lo => lo.city).ThenBy(lo => lo.type).ToList();
                }

                // The best entry is added in both plain and filtered modes, even when its type
                // differs from the filter. Connected entries are added only in plain mode.
                if (bestLocation != null && !bestLocation.connected) {
                    selector.AddItem(bestLocation);
                }

                foreach (Location location in locationsToAdd) {

                    // Plain mode adds everything left in the list prepared above. A type filter
                    // keeps only that type and skips the best and connected entries.
                    if (type == "" || (location.type == type && !location.best && !location.connected)) {
                        Console.WriteLine("Adding location '" + location.city + "'.  Connected = " + location.connected);
                        selector.AddItem(location);
                    }
                }
                selector.resort(false);
            }
        }

        /// <summary>
        /// Both overloads only forward to the dropdown. The second also passes a title and icon, in
        /// the same way updateLocationsFromJSON restores a remembered choice.
        /// </summary>
        public void SetConnectLocation (Location location)
        {
            locationDropdown.SetDetails(location.country, location.city, location.city_id, location.type);
        }

        public void SetConnectLocation (Location location, string title, string icon)
        {
            locationDropdown.SetDetails(location.country, location.city, location.city_id, location.type, title, icon);
        }

        #region UI Stuff

        /// <summary>
        /// Acts only when the release happened inside the slider button. Disconnected starts a
        /// connection, while Connected or Connecting disconnects after setting expectedDisconnect
        /// on the window. Any other status does nothing.
        /// </summary>
        private void ButtonSlider_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
        {
            if (buttonSlider.isInButton == false)
                return;

            if (mainWindow.status == MainWindow.ConnectionStatus.Disconnected) {
                // The worker only marshals DoConnect back onto the UI thread through the
                // dispatcher. The connect itself therefore still runs on the UI thread, once this
                // click handler has returned.
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += new DoWorkEventHandler((s, ev) =>
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        mainWindow.DoConnect();
                    }));
                });
                worker.RunWorkerAsync();
            }
            else if (mainWindow.status == MainWindow.ConnectionStatus.Connected || mainWindow.status == MainWindow.ConnectionStatus.Connecting) {
                mainWindow.expectedDisconnect = true;
                mainWindow.DoDisconnect();
            }
        }

        /// <summary>
        /// Sets the window reference for the click handlers that do not fetch it themselves.
        /// </summary>
        private void Page_Loaded (object sender, RoutedEventArgs e)
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        private void LocationDropdown_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
        {
            mainWindow.mainContentPage.goToLocations();
        }

        /// <summary>
        /// Logs out. It disconnects, clears and re-enables the login fields, deletes the stored key
        /// data and business flag, clears the in-memory API key, stops the client, narrows the
        /// window to 320 and returns to the login page.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
        {
            mainWindow.expectedDisconnect = true;
            mainWindow.DoDisconnect();
            mainWindow.loggedIn = false;
            mainWindow.loginPage.txtUsername.Text = "";
            mainWindow.loginPage.txtUsername.IsEnabled = true;
            mainWindow.loginPage.txtPassword.Password = "";
            mainWindow.loginPage.txtPassword.IsEnabled = true;
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
            if (key == null) {
                // The key is created if it is missing so that the DeleteValue calls have a key to
                // act on. Passing false means an absent value is not an error.
                key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\GalneFen");
            }
            key.DeleteValue("keyEntropy", false);
            key.DeleteValue("keyCipherText", false);
            key.DeleteValue("isBusiness", false);
            key.Close();
            mainWindow.apiKey = "";
            mainWindow.StopClient();
            mainWindow.Width = 320;
            mainWindow.fraPages.Navigate(mainWindow.loginPage);
        }

        /// <summary>
        /// Hides the banner at once and runs restore_routes, then restore_dns, off the UI thread.
        /// The stored flag is cleared only after both commands return, so closing the app before
        /// then brings the banner back on the next start.
        /// </summary>
        private void btnReenable_Click (object sender, RoutedEventArgs e)
        {
            gridKillSwitch.Visibility = Visibility.Collapsed;

            new Thread(() =>
            {
                mainWindow.doCmd("restore_routes");
                mainWindow.doCmd("restore_dns");
                Settings.setBool("killSwitchActivated", false);
            }).Start();
        }

        private void lblUpdateLink_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
        {
            lblUpdateLink.Visibility = Visibility.Collapsed;
            lblUpdateMessage.Content = "Downloading new version...";
            // The flag is cleared while downloading, and UpdateDownloadCompleted sets it again if
            // the download fails.
            Settings.setBool("updateAvailable", false);
            // Only the base part of the random file name is kept and .exe is appended, giving a
            // unique installer path in the temp folder.
            installerPath = Path.Combine(Path.GetTempPath(), "galnefen_installer_" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".exe");
            using (WebClient client = new WebClient()) {
                client.Headers.Add("Content-Type", "application/json");
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(UpdateDownloadCompleted);
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(UpdateDownloadProgressChanged);
                client.DownloadFileAsync(new Uri("https://downloads.example/installers/GalneFen-Windows-Installer.exe"), installerPath);
            }
        }

        private void UpdateDownloadProgressChanged (object sender, DownloadProgressChangedEventArgs e)
        {
            // The percentage is appended to the same message and replaces it on each progress
            // event.
            lblUpdateMessage.Content = "Downloading new version...  (" + e.ProgressPercentage + "%)";
        }

        /// <summary>
        /// On success, launches the saved installer and quits the app. On failure, restores the
        /// link, the flag and an error message so the user can try again.
        /// </summary>
        private void UpdateDownloadCompleted (object sender, AsyncCompletedEventArgs e)
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;

            if (e.Error == null) {
                lblUpdateMessage.Content = "Updating...";
                Process.Start(installerPath);
                mainWindow.Quit();
            }
            else {
                Settings.setBool("updateAvailable", true);
                lblUpdateLink.Visibility = Visibility.Visible;
                lblUpdateMessage.Content = "Could not download update. Try again later.";
            }
        }

        /// <summary>
        /// Opens settings as a modal dialog owned by this page's window, which blocks input to that
        /// window until the dialog closes.
        /// </summary>
        private void Image_MouseLeftButtonUp (object sender, MouseButtonEventArgs e)
        {
            SettingsWindow settingsWindow = new SettingsWindow();
            settingsWindow.Owner = Window.GetWindow(this);
            settingsWindow.ShowDialog();
        }

        #endregion

    }
}
