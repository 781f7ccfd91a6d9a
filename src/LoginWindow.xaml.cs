/*
 * Runs the login screen: it restores a saved account and password, shows translated placeholder
 * text, checks input and sends a "login" request through THGHttp, passing itself as the IResponse
 * that receives the outcome. Success and Failure hand the result back to the UI thread, where
 * DoneLogin builds the user from the response and either opens MainWindow or shows an error. Only
 * a user of type "1" has credentials saved, with the password encrypted under the current Windows
 * user by DPAPI. SetupUI sets every caption and runs again after each language change.
 */
using System;
using System.Windows;
using SuperVpn.common;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Input;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SuperVpn
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow : Window, IResponse
    {
        public LoginWindow()
        {
            // SetupUI reads and writes XAML controls, so it must run after InitializeComponent has
            // created them.
            InitializeComponent();

            this.SetupUI();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued on the dispatcher, so the restore runs after the Loaded handling; an empty
            // saved account leaves SetupUI's placeholder in place.
            this.Dispatcher.BeginInvoke(() =>
            {
                string userName = AppConfigHelper.GetVal("key_username", "");
                // The stored value is decrypted first; a value that cannot be decoded comes back
                // unchanged.
                string passWd = UnprotectPassword(AppConfigHelper.GetVal("key_userpass", ""));
                if (!string.IsNullOrEmpty(userName))
                {
                    tb_account.Text = userName;
                }
                if (!string.IsNullOrEmpty(passWd))
                {
                    tb_password.Password = passWd;
                    // The PasswordBox cannot show placeholder text, so a separate label plays that
                    // role and is hidden once a password is filled in.
                    passHintLab.Visibility = Visibility.Hidden;
                }
            });
        }

        private void SetupUI()
        {
            // A typed or restored account stays; only an empty box or the previous placeholder,
            // which lb_account still shows, takes the new one.
            bool showsHint = string.IsNullOrEmpty(tb_account.Text) || tb_account.Text.Equals(lb_account.Content);
            lb_account.Content = LanguageHelper.Instance().GetTranslation("003"); //Hint => Please enter your account
            // The account box uses the translated hint as placeholder text. TextBoxFocus,
            // TextBoxLostFouce and CheckInput compare against this same translation, so while it
            // shows, it is rewritten whenever the language changes.
            if (showsHint)
            {
                tb_account.Text = LanguageHelper.Instance().GetTranslation("003"); //Hint => Please enter your account
            }
            lb_password.Content = LanguageHelper.Instance().GetTranslation("004"); //Hint => Please enter your password
            passHintLab.Content = LanguageHelper.Instance().GetTranslation("004"); //Hint => Please enter your password
            bt_login.Content = LanguageHelper.Instance().GetTranslation("001"); //Hint => Log In
            bt_to_auto_login.Content = LanguageHelper.Instance().GetTranslation("002"); //Hint => Automatic Login
            bt_to_register.Content = LanguageHelper.Instance().GetTranslation("085"); //Hint => Registration
            imgChangeLanguage.Source = LanguageHelper.Instance().GetLanguageImage(); //Hint => Language Image
        }

        /// <summary>
        /// 开启语言选择窗口,并将选择回调函数传过去
        /// </summary>
        private void OpenLanguageWindow(object sender, RoutedEventArgs e)
        {
            // 打开语言选择窗口
            this.Dispatcher.BeginInvoke(() =>
            {
                LanguageWindow languageWin = new() { Owner = this };
                languageWin.Loaded += (s, a) =>
                {
                    if (languageWin.Owner != null)
                    {
                        // RestoreBounds gives the owner's normal-state bounds, e.g. Left 100,
                        // Width 400 and a 200-wide dialog give Left 100 + (400 - 200) / 2 = 200.
                        var parentWindowLocation = languageWin.Owner.RestoreBounds;
                        languageWin.Left = parentWindowLocation.Left + (parentWindowLocation.Width - languageWin.Width) / 2;
                        languageWin.Top = parentWindowLocation.Top + (parentWindowLocation.Height - languageWin.Height) / 2;
                    }
                };
                languageWin.LanguageSelected += OnLanguageSelected;
                // ShowDialog blocks until the language window closes; OnLanguageSelected meanwhile
                // refreshes the captions.
                languageWin.ShowDialog();
            });
        }

        /// <summary>
        /// 当 LanguageWin 窗口选择语言后调用刷新语言 UI 方法
        /// </summary>
        private void OnLanguageSelected()
        {
            this.SetupUI();
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Shared by both boxes: the focused box's border turns orange and the other goes back to
        /// #35496f.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            System.Windows.Media.SolidColorBrush brush1 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
            System.Windows.Media.SolidColorBrush brush2 = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#35496f"));

            if (sender.Equals(this.tb_account))
            {
                // The text is cleared only if it exactly matches the current placeholder, so a
                // typed account survives focus.
                if (this.tb_account.Text == LanguageHelper.Instance().GetTranslation("003")) //Hint => Please enter your account
                {
                    this.tb_account.Text = "";
                }
                this.border1.BorderBrush = brush1;
                this.border2.BorderBrush = brush2;
            }
            if (sender.Equals(this.tb_password))
            {
                this.passHintLab.Visibility = Visibility.Hidden;
                this.border1.BorderBrush = brush2;
                this.border2.BorderBrush = brush1;
            }
        }

        private void TextBoxLostFouce(object sender, EventArgs e)
        {
            // An emptied account box gets the saved username back in preference to the
            // placeholder.
            if (sender.Equals(this.tb_account) && string.IsNullOrEmpty(this.tb_account.Text))
            {
                string userName = AppConfigHelper.GetVal("key_username", "");
                if (string.IsNullOrEmpty(userName))
                {
                    this.tb_account.Text = LanguageHelper.Instance().GetTranslation("003"); //Hint => Please enter your account
                }
                else
                {
                    this.tb_account.Text = userName;
                }
            }
            if (sender.Equals(this.tb_password) && string.IsNullOrEmpty(this.tb_password.Password))
            {
                this.passHintLab.Visibility = Visibility.Visible;
            }
        }

        private bool CheckInput()
        {
            // Text equal to the placeholder counts as no account; whitespace-only text passes this
            // check.
            if (string.IsNullOrEmpty(this.tb_account.Text) || this.tb_account.Text.Equals(LanguageHelper.Instance().GetTranslation("003"))) //Hint => Please enter your account
            {
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("003")); //Hint => Please enter your account
                return false;
            }
            if (string.IsNullOrEmpty(this.tb_password.Password))
            {
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("004")); //Hint => Please enter your password
                return false;
            }
            return true;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (sender.Equals(this.bt_login) && this.CheckInput())
            {
                // The overlay is hidden only in Success or Failure, so it stays up until one of
                // them is called with the key "login".
                LoadingHelper.Instance.Show(this, "Logging in");
                string user = this.tb_account.Text;
                string pass = this.tb_password.Password;
                // The account is sent untrimmed, exactly as typed.
                var dict = new Dictionary<string, object>{
                    { "username", user }, { "password", pass },
                };

                // The request object is built and started on a thread-pool thread, keeping that
                // work off the UI thread.
                await Task.Run(() =>
                {
                    var zaldeliaHttp = new THGHttp("login", dict, this, 5);
                    zaldeliaHttp.AsyncRequest();
                });
            }
        }

        private void ToRegister_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no registration link the interpolation yields an empty string; any
                // exception from starting the process is swallowed, so the click then does
                // nothing.
                Process.Start(new ProcessStartInfo($"{AppConfig.Link?.Register}") { UseShellExecute = true });
            }
            catch { }
        }

        private void ToAutoLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends "login" with no parameters; the reply goes through the same Success and
                // Failure handlers, which also call Hide although no overlay was shown here.
                THGHttp http = new("login", null, this, 5);
                http.AsyncRequest();
            }
            catch { }
        }

        private void DoneLogin(string result)
        {
            // 设置 AppConfig.User 对象
            HttpHelper.SetUser(result);
            if (AppConfig.User != null)
            {
                // Credentials are saved only for UserType "1". The account is trimmed here, while
                // the login request sent the untrimmed text; the password is kept as it was sent.
                if (AppConfig.User.UserType == "1")
                {
                    AppConfigHelper.SetVal("key_username", this.tb_account.Text.Trim());
                    AppConfigHelper.SetVal("key_userpass", ProtectPassword(this.tb_password.Password));
                }
                var mainWindow = new MainWindow();
                // The new window becomes the application's main window before this one closes, so
                // the main-window reference never points at the closed login window.
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                this.Close();
            }
            else
            {
                MessageBoxHelper.ShowError(this, LanguageHelper.Instance().GetTranslation("006")); //Hint => Failed to connect to the server. Please try again in a few minutes. Thank you!
            }
        }

        private static string ProtectPassword(string password)
        {
            // Null or empty is returned as is, so an empty password is stored without encryption.
            if (string.IsNullOrEmpty(password))
            {
                return password;
            }
            // DataProtectionScope.CurrentUser means only the same Windows user account can decrypt
            // the bytes; Base64 turns them into text for the settings store.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectPassword(string stored)
        {
            // Reverses ProtectPassword; null or empty passes straight through.
            if (string.IsNullOrEmpty(stored))
            {
                return stored;
            }
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                // Text that is not valid Base64 is returned as is and used as the password itself.
                return stored;
            }
            catch (CryptographicException)
            {
                // Data that cannot be decrypted, such as bytes protected under another Windows
                // user, is also returned unchanged.
                return stored;
            }
        }

        public void Success(string key, string result)
        {
            if (key.Equals("login"))
            {
                // BeginInvoke moves the work to the UI thread, since the callback may come from
                // the request's own thread; keys other than "login" are ignored.
                this.Dispatcher.BeginInvoke(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                    this.DoneLogin(result);
                });
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("login"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                    // The error text from the request is shown to the user as it arrives.
                    MessageBoxHelper.ShowError(this, error);
                });
            }
        }
    }
}
