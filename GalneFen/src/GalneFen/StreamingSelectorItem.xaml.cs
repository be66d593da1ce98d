/*
 * A list entry that shows a title and description for a Location. The three-argument constructor
 * stores them and calls Update, which copies the title and description into the two labels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalneFen
{
    /// <summary>
    /// Interaction logic for StreamingSelectorItem.xaml
    /// </summary>
    public partial class StreamingSelectorItem : UserControl
    {
        Location location;
        string title, description;

        public StreamingSelectorItem()
        {
            InitializeComponent();
        }

        public StreamingSelectorItem(Location location, string title, string description)
        {
            InitializeComponent();
            this.location = location;
            this.title = title;
            this.description = description;

            Update();
        }

        public void Update()
        {
            lblTitle.Content = title;
            lblDescription.Content = description;
        }

        public void SetConnected()
        {
        }

        /// <summary>
        /// Marking the press handled stops it from bubbling to the entry's parent elements as an
        /// ordinary routed event.
        /// </summary>
        private void imgFavouriteGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
