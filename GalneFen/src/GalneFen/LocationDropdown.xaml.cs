/*
 * Shows the chosen location's name and flag, and stores the choice under the current user's
 * registry key. At construction, the last stored choice is read back and shown again.
 */
namespace GalneFen
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for LocationDropdown.xaml
    /// </summary>
    public partial class LocationDropdown : UserControl
    {
        public string country;
        public string city;
        public int cityId;
        public string type;

        public LocationDropdown()
        {
            InitializeComponent();

            // The key is opened, not created. If it is missing, nothing is restored. The other
            // values are cast directly, and "lastConnected" reads back as an int because SetValue
            // stored an int as a DWORD.
            RegistryKey baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
            if (baseKey != null && baseKey.GetValue("lastConnectedCity") != null)
            {
                // This call writes the same values back to the registry.
                SetDetails((string)baseKey.GetValue("lastConnectedCountry"), (string)baseKey.GetValue("lastConnectedCity"), (int)baseKey.GetValue("lastConnected"), (string)baseKey.GetValue("lastConnectedType"), (string)baseKey.GetValue("lastConnectedTitle"), (string)baseKey.GetValue("lastConnectedIcon"));
            }
        }

        public void SetDetails(string country, string city, int cityId, string type, string title = "", string icon = "")
        {
            this.country = country;
            this.city = city;
            this.cityId = cityId;
            this.type = type;

            // Null or empty falls back to "city, country". For example, "Oslo" and "Norway" give
            // "Oslo, Norway".
            if(title == "" || title == null)
            {
                lblLocation.Text = city + ", " + country;
            }
            else
            {
                lblLocation.Text = title;
            }

            if(icon == "" || icon == null)
            {
                // The resource key comes from the country name, so "United Kingdom" becomes
                // "flag-united-kingdom". FindResource throws when no resource has that key.
                imgFlag.Source = (ImageSource)this.FindResource("flag-" + country.ToLower().Replace(' ', '-'));
            }
            else
            {
                imgFlag.Source = (ImageSource)this.FindResource(icon);
            }

            RegistryKey baseKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalneFen", true);
            if (baseKey != null)
            {
                baseKey.SetValue("lastConnected", cityId);
                baseKey.SetValue("lastConnectedCountry", country);
                baseKey.SetValue("lastConnectedCity", city);
                baseKey.SetValue("lastConnectedType", type);

                // An empty title is stored and falls back to "city, country" on restore. A null
                // title writes nothing, so any title stored earlier remains.
                if (title != null)
                {
                    baseKey.SetValue("lastConnectedTitle", title);
                }

                if(icon != null)
                {
                    baseKey.SetValue("lastConnectedIcon", icon);
                }
                // Closing releases the handle opened for these writes.
                baseKey.Close();
            }
        }
    }
}
