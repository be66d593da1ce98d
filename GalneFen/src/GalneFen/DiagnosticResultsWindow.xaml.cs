/*
 * Lets the user send the text in txtResults to a web API as a diagnostics note. Send posts it as
 * JSON with the main window's API key in a header, and the upload's completion handler shows
 * success or failure in a message box and then closes the window. Cancel just closes it.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;

namespace GalneFen
{
    /// <summary>
    /// Interaction logic for DiagnosticResultsWindow.xaml
    /// </summary>
    public partial class DiagnosticResultsWindow : Window
    {
        public DiagnosticResultsWindow()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;

            WebClient client = new WebClient();
            client.Headers.Add("Content-Type", "application/json");
            client.Headers.Add("X-Api-Key", mainWindow.apiKey);

            Uri uri = new Uri("https://api.diagnostics-host.example/api/account/notes/add");
            // The body is built by hand: JsonConvert.ToString quotes and escapes each value, and
            // the language is the part of the UI culture name before the first hyphen, so "en-US"
            // gives "en" and "de" stays "de".
            string postStr = "{" +
                "\"type\":\"diagnostics\"," +
                "\"language\":" + JsonConvert.ToString(Thread.CurrentThread.CurrentUICulture.Name.Split('-')[0]) + "," +
                "\"data\":" + JsonConvert.ToString(txtResults.Text) + "}";
            client.UploadDataAsync(uri, "POST", System.Text.Encoding.UTF8.GetBytes(postStr));
            client.UploadDataCompleted += Client_UploadDataCompleted;
        }

        /// <summary>
        /// Runs when the async upload ends, and closes the window whether the send failed or
        /// succeeded.
        /// </summary>
        private void Client_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Console.WriteLine(e.Error.Message);
                System.Windows.MessageBox.Show("Could not send diagnostics to GalneFen.  Please check your internet connectivity and try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                System.Windows.MessageBox.Show("Diagnostics were successfully sent to GalneFen.  Thank you.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            Close();
        }
    }
}
