/*
 * Toggle switch drawn as a sliding knob. A mouse click flips isChecked, animates the knob and
 * raises BChecked or BUnchecked. setChecked changes the state without raising either event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalneFen {
    /// <summary>
    /// Interaction logic for SliderButton.xaml
    /// </summary>
    public partial class SliderButton : UserControl {
        public bool isChecked = false;
        public event RoutedEventHandler BChecked;
        public event RoutedEventHandler BUnchecked;
        public SliderButton() {
            InitializeComponent();
        }

        /// <summary>
        /// The state flips before an event is raised, so handlers read the new isChecked value.
        /// </summary>
        private void Grid_MouseUp(object sender, MouseButtonEventArgs e) {
            isChecked = !isChecked;
            update(false);
            if(isChecked) {
                BChecked(this, new RoutedEventArgs());
            } else {
                BUnchecked(this, new RoutedEventArgs());
            }
        }
        /// <summary>
        /// On, the knob slides to a left margin of 26 and turns blue; off, it slides back to 3 and
        /// turns grey. Each move takes 200 ms, or is instant when noAnimation is set.
        /// </summary>
        private void update(bool noAnimation = false) {
            if(isChecked) {
                eliKnob.BeginAnimation(Grid.MarginProperty, new ThicknessAnimation(new Thickness(26, 2, 0, 2), TimeSpan.FromMilliseconds(noAnimation ? 0 : 200)));
                eliKnob.Fill = new SolidColorBrush(Color.FromRgb(0, 122, 204));
            } else {
                eliKnob.Fill = new SolidColorBrush(Color.FromRgb(207, 207, 207));
                eliKnob.BeginAnimation(Grid.MarginProperty, new ThicknessAnimation(new Thickness(3, 2, 0, 2), TimeSpan.FromMilliseconds(noAnimation ? 0 : 200)));
            }
        }
        /// <summary>
        /// Sets the state and redraws the knob without raising BChecked or BUnchecked, so code can
        /// load saved values without triggering save handlers.
        /// </summary>
        public void setChecked(bool c, bool noAnimation = false) {
            isChecked = c;
            update(noAnimation);
        }
    }
}
