namespace GalneFen
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LocationsPage.xaml
    /// </summary>
    public partial class LocationsPage : Page
    {
        public LocationsPage()
        {
            this.InitializeComponent();
        }
    }
}
