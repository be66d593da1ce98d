/*
 * Shows a message in a small window at the bottom-right corner of the work area. The window fades
 * in, stays for five seconds, then fades out and closes. The waits run on background threads so
 * the UI thread stays free. Each change to the window is sent back through Dispatcher.Invoke,
 * because WPF objects may only be touched on their own thread. Clicking the window closes it at
 * once and brings the main window forward.
 */
namespace GalneFen
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Threading;

    /// <summary>
    /// Interaction logic for NotifyWindow.xaml
    /// </summary>
    public partial class NotifyWindow : Window
    {
        public NotifyWindow()
        {
            this.InitializeComponent();

            Rect workingArea = System.Windows.SystemParameters.WorkArea;

            // Uses the window's width and height as set in XAML; for example, a work area whose
            // right edge is at 1920 and a width of 300 give Left = 1620.
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;
        }

        public void ShowMessage(string message)
        {
            lblMessage.Text = message;

            // Fade in
            this.Opacity = 0;
            this.Visibility = Visibility.Visible;
            this.BeginAnimation(Window.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(300)));

            // Sleeping here rather than on the UI thread keeps the window responsive during the
            // five-second display.
            Thread wait = new Thread(delegate ()
            {
                Thread.Sleep(5000);

                // Fade out
                this.Dispatcher.Invoke(new Action(delegate
                {
                    this.BeginAnimation(Window.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
                }));

                // Waits 300 ms, the length of the fade-out, so the window closes only after it has
                // become fully transparent.
                Thread close = new Thread(delegate ()
                {
                    Thread.Sleep(300);
                    this.Dispatcher.Invoke(new Action(delegate
                    {
                        this.Close();
                    }));
                });
                close.Start();
            });
            wait.Start();
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click ends the notification early and restores the main window, showing it if
            // hidden and activating it.
            this.Close();
            ((MainWindow)Application.Current.MainWindow).Show();
            ((MainWindow)Application.Current.MainWindow).Activate();
        }
    }
}
