/*
 * Runs a login form: pressing Enter in either text box, or clicking the button, calls
 * InitiateLogin. InitiateLogin checks that both fields are filled, locks the inputs and posts the
 * credentials as JSON to a login service asynchronously. SignInCompleted handles the reply. On a
 * transport error or a "fail" result, it shows a reason and unlocks the form. On success, it
 * stores the returned API key, encrypted with DPAPI, plus account flags under the current user's
 * registry, then configures and switches the main window. mainWindow is read in the Loaded
 * handler, and loginInitiated stops overlapping requests.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalneFen
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : Page
    {
        /// <summary>
        /// True while a request is in flight. InitiateLogin returns early while it is set, and
        /// SignInCompleted clears it.
        /// </summary>
        private bool loginInitiated = false;

        /// <summary>
        /// Assigned only in pageLogin_Loaded. InitiateLogin dereferences it, so it must be set
        /// before any login attempt.
        /// </summary>
        private MainWindow mainWindow;
        public LoginPage()
        {
            InitializeComponent();
        }
        private void InitiateLogin()
        {
            // A repeated Enter or click while a request is pending, or once the main window is
            // logged in, does nothing.
            if ((loginInitiated) || (mainWindow.loggedIn)) return;
            // Only empty strings are rejected, so whitespace-only input still goes to the server.
            if ((txtPassword.Password == "") || (txtUsername.Text == ""))
            {
                ShowError(Properties.Strings.UsernamePasswordRequired);
                return;
            }
            loginInitiated = true;

            // The inputs stay disabled until SignInCompleted re-enables them, either at once on
            // failure or after a delay on success.
            txtUsername.IsEnabled = false;
            txtPassword.IsEnabled = false;
            loginButton.IsEnabled = false;
            loginButton.Opacity = 0.3;

            if (lblError.Visibility == Visibility.Visible)
            {
                // Fades an earlier error out over 300 ms while its Visibility stays Visible.
                // ShowError fades it back in if this attempt fails.
                lblError.BeginAnimation(TextBlock.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
            }

            using (System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.Headers.Add("Content-Type", "application/json");
                // Each value passes through JsonConvert.ToString, which quotes and escapes it, so
                // quotes or backslashes in the credentials keep the body valid JSON. language is
                // the UI culture name up to the first hyphen, e.g. "en-US" gives "en".
                wc.UploadDataAsync(new Uri("https://api.login-service.example/api/session/login"), "POST", Encoding.UTF8.GetBytes("{\"username\":" + Newtonsoft.Json.JsonConvert.ToString(txtUsername.Text) + ",\"token\":" + Newtonsoft.Json.JsonConvert.ToString(txtPassword.Password) + ",\"devicename\":" + Newtonsoft.Json.JsonConvert.ToString(mainWindow.uniqueId ) + ", \"friendlyname\":" + Newtonsoft.Json.JsonConvert.ToString("Windows Device " + Environment.MachineName) + ", \"language\":" + Newtonsoft.Json.JsonConvert.ToString(System.Threading.Thread.CurrentThread.CurrentUICulture.Name.Split('-')[0]) + "}"));
                wc.UploadDataCompleted += SignInCompleted;
            }
        }

        private void ShowError(string message)
        {
            lblError.Text = message;

            // Resetting opacity to 0 makes every error fade in from invisible, even when the
            // previous one was still fully shown.
            lblError.Opacity = 0;
            
            lblError.Visibility = Visibility.Visible;
            lblError.BeginAnimation(TextBlock.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(300)));
        }
        private void SignInCompleted(object sender, System.Net.UploadDataCompletedEventArgs e)
        {
            loginInitiated = false;
            if (e.Error != null)
            {
                // GetBaseException unwraps nested exceptions. Only a WebException that carries a
                // response can supply a server reason; anything else falls to the generic message.
                System.Net.WebException webError = e.Error.GetBaseException() as System.Net.WebException;
                System.Net.WebResponse error = webError != null ? webError.Response : null;

                if (error != null)
                {
                    using (var stream = error.GetResponseStream())
                    {
                        // A body that is not JSON with a reason, e.g. an HTML error page, shows
                        // the generic error.
                        try
                        {
                            dynamic obj = Newtonsoft.Json.JsonConvert.DeserializeObject(new System.IO.StreamReader(stream).ReadToEnd());
                            // A JSON body without a reason gives null, which falls back to the
                            // generic login error text.
                            ShowError((string)obj.reason ?? Properties.Strings.LoginError);
                        }
                        catch (Exception)
                        {
                            ShowError(Properties.Strings.LoginError);
                        }
                    }
                } else
                {
                    ShowError(Properties.Strings.LoginError);
                }
                txtUsername.IsEnabled = true;
                txtPassword.IsEnabled = true;
                loginButton.IsEnabled = true;
                loginButton.Opacity = 1;
                loginInitiated = false;
                txtUsername.Focus();
                return;
            } else
            {
                // A successful HTTP reply can still carry result "fail" with a reason. Any other
                // result is treated as a login and must hold data.userApiKey and
                // data.allowBusiness.
                dynamic obj = Newtonsoft.Json.JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(e.Result));
                loginInitiated = false;
                txtUsername.Focus();
                if (obj.result == "fail")
                {
                    ShowError((string)obj.reason);
                    txtUsername.IsEnabled = true;
                    txtPassword.IsEnabled = true;
                    loginButton.IsEnabled = true;
                    loginButton.Opacity = 1;
                    loginInitiated = false;
                    return;
                }
                // Compared with 1 below; any other number counts as non-business.
                int allowBusiness = obj.data.allowBusiness;
                mainWindow.apiKey = obj.data.userApiKey;
                var secret = System.Text.Encoding.UTF8.GetBytes(mainWindow.apiKey);
                // Twenty random bytes act as DPAPI entropy. They are saved beside the ciphertext
                // because decryption needs the same bytes.
                byte[] entropy = new byte[20];
                using (var rngCsp = new System.Security.Cryptography.RNGCryptoServiceProvider())
                {
                    // Fill the array with a random value.
                    rngCsp.GetBytes(entropy);
                }
                // CurrentUser scope ties decryption to this Windows account.
                var cipherText = System.Security.Cryptography.ProtectedData.Protect(secret, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);

                // Opened writable, and created when absent, so the values below always have a key
                // to be written to.
                var userKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\GalneFen", true);
                if (userKey == null)
                {
                    userKey =Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\GalneFen");
                }
                userKey.SetValue("keyEntropy", entropy);
                userKey.SetValue("keyCipherText", cipherText);

                if (obj.data.bestCity != null)
                {
                    // The value is cast to string and parsed, so a non-numeric bestCity throws
                    // FormatException here.
                    mainWindow.bestCityId = int.Parse((string)obj.data.bestCity);
                    userKey.SetValue("bestCity", mainWindow.bestCityId);
                }
                userKey.SetValue("isBusiness", (allowBusiness == 1));
                userKey.SetValue("email", txtUsername.Text);
                userKey.Close();
                mainWindow.isBusiness = (allowBusiness == 1);

                mainWindow.mainContentPage.mainPage.lblEmail.Content = txtUsername.Text;

                // Business accounts hide the second tab and use a two-column tab grid; other
                // accounts show it with three columns.
                if(mainWindow.isBusiness)
                {
                    mainWindow.btnTab2.Visibility = Visibility.Collapsed;
                    mainWindow.grdTabs.Columns = 2;
                }
                else
                {
                    mainWindow.btnTab2.Visibility = Visibility.Visible;
                    mainWindow.grdTabs.Columns = 3;
                }
                

                // Set before the main page is populated and the client started. From then on,
                // InitiateLogin ignores further attempts.
                mainWindow.loggedIn = true;
                

                mainWindow.mainContentPage.mainPage.PopulateLocations();
                mainWindow.StartClient();
                mainWindow.GoToMainPage();     
                

                mainWindow.getProfile();

                // Waits 500 ms on a background thread, then re-enables the form through the
                // Dispatcher, because the controls belong to the UI thread.
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(500);
                    base.Dispatcher.Invoke(() =>
                    {
                        txtUsername.IsEnabled = true;
                        txtPassword.IsEnabled = true;
                        loginButton.IsEnabled = true;
                        loginButton.Opacity = 1;
                    });
                    

                }).Start();
            }
            
        }

        private void pageLogin_Loaded(object sender, RoutedEventArgs e)
        {
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        private void txtUsername_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                InitiateLogin();
            }
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                InitiateLogin();
            }
        }

        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            InitiateLogin();
        }

        private void tbForgot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Process.Start with an address opens it through the shell in the default browser.
            System.Diagnostics.Process.Start("https://www.provider.example/app/auth/forgotPassword/");
        }

        private void tbSignup_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.provider.example/?utm_source=windows&utm_medium=app&utm_campaign=windows%20app&utm_content=windows_registration_app");
        }
    }
}
