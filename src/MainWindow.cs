/*
 * Runs the main window of a proxy client. It loads translated UI text, fetches the line list and
 * user info from the server, lets the user pick a line and a routing mode, and starts or stops the
 * connection. Requests go out through THGHttp with this window as the callback, and replies come
 * back to Success or Failure under a string key; those handlers move their work onto the UI thread
 * through the Dispatcher. A connect runs DoConnect, getConnectInfo and SetConnectConfig, then an
 * optional TCP probe in checkServer, then PreConnect, which writes Resources/config.json, and
 * finally BeginConnect, which starts xray.exe and points the system proxy at the local port.
 * Shared state lives in fields (the chosen line, the parsed connect reply, the local port and the
 * server ids to skip) and in AppConfig, whose IsConnected flag blocks line and mode changes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SuperVpn.common;
using SuperVpn.model;
using SuperVpn.proxy;
using SuperVpn.view.serverList;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace SuperVpn
{
    public partial class MainWindow : Window, common.IResponse, common.UserApiResp
    {
        /// <summary>
        /// Polls user info every interval once UserInfoTask has created it. It is stopped on logout
        /// and on exit so no request fires after the user is cleared.
        /// </summary>
        private System.Timers.Timer taskTimer;
        /// <summary>
        /// Tray icon that stays in place while the window is minimized and hidden from the taskbar.
        /// It is disposed on every close and logout path before the window closes.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// The line a connect request uses. It is set by SelectLine_Click or by HandleLines when a
        /// saved choice matches a listed line. It stays null until then, and ConnClick refuses to
        /// connect in that state.
        /// </summary>
        private LineBean CurLine;
        /// <summary>
        /// Every line from the last line_list reply, free and VIP alike. HandleLines filters it by
        /// the chosen tab without fetching again.
        /// </summary>
        private List<LineBean> lineListAll;

        public delegate void LanguageSelectedCallback();

        public MainWindow()
        {
            InitializeComponent();
            SetupUI();

            // 创建系统托盘
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            // Tray tooltip text comes from the same translation table as the rest of the UI.
            notifyIcon.Text = common.LanguageHelper.Instance().GetTranslation("086");
            // Uses the icon of the running executable, so the tray shows the program's own icon.
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            notifyIcon.Visible = true;
            // 注册事件处理程序
            lineListAll = new List<LineBean>();
            // Only a left double-click restores the window. Show undoes what Window_StateChanged
            // does on minimize.
            notifyIcon.MouseDoubleClick += (o, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    Show(o, e);
                }
            };
        }

        private void SetupUI()
        {
            // Sets every visible label from the current language. OnLanguageSelected calls this
            // again after a language change, so each translated control must be set here.
            this.tbNavHome.Text = common.LanguageHelper.Instance().GetTranslation("078");
            this.tbNavMember.Text = common.LanguageHelper.Instance().GetTranslation("087");
            this.tbNavPassword.Text = common.LanguageHelper.Instance().GetTranslation("088");
            this.tbNavHelp.Text = common.LanguageHelper.Instance().GetTranslation("089");
            this.tbNavContact.Text = common.LanguageHelper.Instance().GetTranslation("090");
            this.tbState.Text = common.LanguageHelper.Instance().GetTranslation("026");
            this.ButtonFree.Content = common.LanguageHelper.Instance().GetTranslation("062");
            this.ButtonVip.Content = common.LanguageHelper.Instance().GetTranslation("063");
            this.btnModeGlobal.Content = common.LanguageHelper.Instance().GetTranslation("031");
            this.btnModeRule.Content = common.LanguageHelper.Instance().GetTranslation("032");
            this.imgChangeLanguage.Source = common.LanguageHelper.Instance().GetLanguageImage();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The third argument, true, subscribes for events already marked handled. The list
            // items handle MouseDown themselves, so without it single clicks would not reach
            // SelectItemLineClick.
            this.LineList.AddHandler(MouseDownEvent, new MouseButtonEventHandler(SelectItemLineClick), true);
            this.LineList.AddHandler(MouseDoubleClickEvent, new MouseButtonEventHandler(SelectItemLineDoubleClick));
            // Colours the free/VIP tabs before the lines arrive. GetLines only sends the request,
            // and the list fills later in Success under line_list.
            RefreshUI();
            GetLines();
            // Starts the periodic user_info refresh. The first refresh comes only after one full
            // interval, not right away.
            UserInfoTask();
            SetReceiveState();
            ShowMode();
            SetUserTime();
        }

        private void OpenLanguageWindow(object sender, RoutedEventArgs e)
        {
            // Deferred with BeginInvoke, so the modal dialog opens after the current click
            // handling finishes.
            this.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                LanguageWindow languageWin = new LanguageWindow();
                languageWin.Owner = this;
                languageWin.Loaded += (s, a) =>
                {
                    // 设置languageWin为MainWindow的中心
                    if (languageWin.Owner != null)
                    {
                        // RestoreBounds gives the owner's normal-state rectangle, so the dialog is
                        // centred on where the main window sits when it is not maximized or
                        // minimized.
                        Rect location = languageWin.Owner.RestoreBounds;
                        languageWin.Left = location.Left + (languageWin.Owner.RestoreBounds.Width - languageWin.Width) / 2;
                        languageWin.Top = location.Top + (languageWin.Owner.RestoreBounds.Height - languageWin.Height) / 2;
                    }
                };
                // After a language pick, OnLanguageSelected rebuilds the text and fetches lines
                // and user info again, because their content comes from the server.
                languageWin.LanguageSelected += OnLanguageSelected;
                languageWin.ShowDialog();
            }));
        }

        private void OnLanguageSelected()
        {
            // Fetches lines again as well as relabelling, because line titles and summaries come
            // from the server.
            SetupUI();
            GetLines();
            GetUserInfo();
        }

        /// <summary>
        /// Last parsed connect_info reply. CheckServerAsync, checkServer and PreConnect read it
        /// later, so it must be set before any of them runs.
        /// </summary>
        private JObject connInfoJsonObject;

        /// <summary>
        /// Handles a connect_info reply on the UI thread. If "type" is present, only the value "1"
        /// is acted on: it clears the system proxy, resets the button and offers free time. Any
        /// other type value does nothing. Without "type", the server check runs. A parse error, or
        /// an error in the server check or in writing the config, re-enables the button and shows
        /// a message.
        /// </summary>
        private async void SetConnectConfig(string result)
        {
            try
            {
                if (!string.IsNullOrEmpty(result))
                {
                    // Stored in the field rather than a local, because the probe and config steps
                    // that follow read it from there.
                    connInfoJsonObject = JObject.Parse(result);
        
                    if (connInfoJsonObject["type"] != null)
                    {
                        string type = connInfoJsonObject["type"]?.ToString();
                        if (type == "1")
                        {
                            Socks5Proxy.CancelSystemProxy();
                            ResumeConnState();
                            TryoutFree();
                        }
                    }
                    else
                    {
                        // Awaited inside the try, so an exception from the probe or from writing
                        // the config lands in the catch below instead of being lost by the async
                        // void method.
                        await CheckServerAsync();
                    }
                }
            }
            catch (Exception)
            {
                this.btConn.IsEnabled = true;
                MessageBoxHelper.ShowInfo(this, common.LanguageHelper.Instance().GetTranslation("023"));
            }
        }

        /// <summary>
        /// Local port for the system proxy. The default applies only until PreConnect parses one
        /// from a connect reply; BeginConnect called from UserApiSuccess uses whatever value is
        /// current.
        /// </summary>
        private int local_port=10808;

        public void PreConnect()
        {
            // Overwrites Resources/config.json (append is false) with the nested config text.
            // BeginConnect later passes this same path to xray, so the write must finish before
            // BeginConnect runs.
            using (StreamWriter writer = new StreamWriter(Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "config.json"), false))
            {
                writer.WriteLine(connInfoJsonObject["config"]["config"].ToString());
            }
            // Parsed after the file is written. A missing or non-numeric local_port throws here,
            // after the file was already replaced, and before BeginConnect runs.
            local_port = int.Parse(connInfoJsonObject["config"]["local_port"].ToString());
            BeginConnect();
        }

        /// <summary>
        /// Server ids the client asks the server to skip. It is copied from the connect reply
        /// before a probe, so that a failed probe sends the next connect_info request with that
        /// list; DoConnect resets it for each fresh connect.
        /// </summary>
        private string ignoreServerIds = "";

        public async Task CheckServerAsync()
        {
            // A reply with a test address means the server wants a reachability probe first.
            // Without one, the config is used at once.
            if (connInfoJsonObject["test"]["server_ip"] != null && connInfoJsonObject["test"]["server_port"] != null)
            {
                // Saved before probing, because a failed probe calls getConnectInfo, which sends
                // this value with the next request.
                ignoreServerIds = connInfoJsonObject.GetValue("ignore_server_ids").ToString();
                await checkServer();
            }
            else
            {
                PreConnect();
            }
        }

        private async Task checkServer()
        {
            // Both values come from the "test" object. The port must parse as an int, or the
            // exception escapes to SetConnectConfig's catch, since this line sits outside the try.
            string server_ip = connInfoJsonObject["test"]["server_ip"].ToString();
            int server_port = int.Parse(connInfoJsonObject["test"]["server_port"].ToString());

            // Applied separately to the connect and to the first read, so a probe can take up to
            // about ten seconds before it gives up.
            int timeout = 5000; // 设置超时时间为5秒
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    var connectTask = client.ConnectAsync(server_ip, server_port);
                    var timeoutTask = Task.Delay(timeout);

                    // Task.WhenAny returns whichever task finishes first. Getting connectTask back
                    // means the connect finished within the timeout, though it may still have
                    // failed; a failure then throws at GetStream and goes to the catch.
                    if (await Task.WhenAny(connectTask, timeoutTask) == connectTask)
                    {
                        using (NetworkStream stream = client.GetStream())
                        {
                            byte[] buffer = new byte[1024];
                            // Reads only once, into a 1024-byte buffer, so the reply must arrive
                            // in the first chunk to be matched.
                            var receiveTask = stream.ReadAsync(buffer, 0, buffer.Length);
                            var receiveTimeoutTask = Task.Delay(timeout);

                            if (await Task.WhenAny(receiveTask, receiveTimeoutTask) == receiveTask)
                            {
                                int bytesRead = await receiveTask;

                                string response = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                                // The match is exact. A reply of "OK\n" decodes to three
                                // characters, fails both tests, and triggers another connect_info
                                // request.
                                if (response == "OK" || response == "K")
                                {
                                    // PreConnect runs inside this try, so if writing the config or
                                    // starting xray throws here, the catch below asks for connect
                                    // info again instead of showing an error.
                                    PreConnect();
                                }
                                else
                                {
                                    // Each failed probe sends a new connect_info request carrying
                                    // ignoreServerIds. The reply then goes back through
                                    // SetConnectConfig, so probing repeats for as long as the
                                    // server keeps returning test addresses that fail.
                                    getConnectInfo();
                                }
                            }
                            else
                            {
                                getConnectInfo();
                            }
                        }
                    }
                    else
                    {
                        getConnectInfo();
                    }
                }
                catch (Exception)
                {
                    getConnectInfo();
                }
                finally
                {
                    client.Close();
                }
            }
        }

        private void TryoutFree()
        {
            // The dialog's confirm action ends in the same receive request as the receive button,
            // through ReceiveTime.
            var dialogInfo = new DialogInfo
            {
                title = common.LanguageHelper.Instance().GetTranslation("052"),
                content = common.LanguageHelper.Instance().GetTranslation("081"),
                cancel_button_text = common.LanguageHelper.Instance().GetTranslation("022"),
                confirm_button_text = common.LanguageHelper.Instance().GetTranslation("082"),
            };
            var dialog = new CustomDialog(dialogInfo);
            dialog.Owner = this;
            // ButtonClicked is wired straight to ReceiveTime, whatever the dialog passes as sender
            // and arguments.
            dialog.ButtonClicked += (s, o) =>
            {
                ReceiveTime(s, o);
            };
            dialog.ShowDialog();
        }

        private void SetUserTime()
        {
            // With no logged-in user, both fields are set to null, which leaves the text blocks
            // empty.
            this.tb_account.Text = AppConfig.User?.Name;
            this.tb_time_left.Text = AppConfig.User?.VipTimeHour;
        }

        private void SetReceiveState()
        {
            System.Windows.Media.ImageBrush imageBrushNor = new System.Windows.Media.ImageBrush
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/image/lingqu_2.png"))
            };
            System.Windows.Media.ImageBrush imageBrushSel = new System.Windows.Media.ImageBrush
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/image/lingqu_3.png"))
            };
            // Received == 1 marks the reward as already claimed: the button shows the pressed
            // image and is disabled. A null user compares false, so the button stays enabled.
            if (AppConfig.User?.Received == 1)
            {
                this.bt_receive.Background = imageBrushSel;
                this.bt_receive.IsEnabled = false;
            }
            else
            {
                this.bt_receive.Background = imageBrushNor;
                this.bt_receive.IsEnabled = true;
            }
        }

        private void SetCurLine(LineBean bean)
        {
            // Shows only the title. The selection itself is held in CurLine by the caller.
            this.tb_cur_line.Text = bean.title;
        }

        // 显示主窗口
        private void Show(object sender, EventArgs e)
        {
            // Reverses Window_StateChanged, which hid the window from the taskbar on minimize.
            ShowInTaskbar = true;
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        // 关闭应用程序
        private void Close(object sender, EventArgs e)
        {
            // Disposes the tray icon before shutdown, so the icon is removed from the tray rather
            // than left behind.
            notifyIcon.Dispose();
            Application.Current.Shutdown();
        }

        private void UserInfoTask()
        {
            try
            {
                int interval = 120000; // 每2分钟指执行一次

                // Enabled = true in the initializer starts the timer at once. Elapsed runs on a
                // thread-pool thread, so the handler must not touch UI controls directly.
                taskTimer = new System.Timers.Timer { Enabled = true, Interval = interval };
                taskTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TaskTimer_Elapsed);
            }
            catch (Exception)
            {
            }
        }

        private void TaskTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Safe to call off the UI thread: it only sends a request, and its reply updates the
            // UI through the Dispatcher in Success.
            GetUserInfo();
        }

        private async void GetUserInfo()
        {
            // The request is sent from a background task. The reply arrives under user_info in
            // Success, which calls HttpHelper.SetUser and refreshes the time display.
            await Task.Run(() =>
            {
                Dictionary<string, object> dict = new Dictionary<string, object>
                    {
                        { "token", AppConfig.User?.Token }
                    };

                THGHttp getInfo = new THGHttp("user_info", dict, this, 5);
                getInfo.AsyncRequest();
            });
        }

        private async void GetLines()
        {
            // The loading overlay opened here is closed in Success or Failure under line_list,
            // whichever runs.
            LoadingHelper.Instance.Show(this, "Loading");

            Dictionary<string, object> dict = new Dictionary<string, object>
                        {
                                { "token", AppConfig.User?.Token }
                            };

            await Task.Run(() =>
            {
                THGHttp getInfo = new THGHttp("line_list", dict, this, 5);
                getInfo.AsyncRequest();
            });
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            // Dragging is allowed only while the left button is down, because DragMove requires
            // the left button to be pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Stops the timer and clears the system proxy before the window closes, so no refresh
            // fires and no proxy setting is left behind.
            taskTimer?.Stop();
            taskTimer?.Dispose();
            Socks5Proxy.CancelSystemProxy();
            notifyIcon.Dispose();
            Close();
        }

        /// <summary>
        /// Choice in the close panel: 1 minimizes to the tray and 2 exits. Select1_Click and
        /// Select2_Click set it, and OKSelectClick reads it.
        /// </summary>
        int quitType = 1;
        private void Receive_Click(object sender, RoutedEventArgs e)
        {
            doReceiveTime();
        }

        private void ReceiveTime(object sender, EventArgs e)
        {
            doReceiveTime();
        }

        private void doReceiveTime()
        {
            // The send is not awaited. The overlay is closed and state refreshed when Success or
            // Failure handles the receive key.
            LoadingHelper.Instance.Show(this, "Receiving");

            Dictionary<string, object> dict = new Dictionary<string, object>
                        {
                                { "token", AppConfig.User?.Token }
                            };

            Task.Run(() =>
            {
                THGHttp getInfo = new THGHttp("receive", dict, this, 5);
                getInfo.AsyncRequest();
            });
        }

        private void QuitClick(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user confirms.
            if (!MessageBoxHelper.ShowConfirm(this, common.LanguageHelper.Instance().GetTranslation("053")))
            {
                return;
            }

            taskTimer?.Stop();
            // Clears the user before the login window opens, so later token lookups through
            // AppConfig.User?.Token send null instead of the old token.
            AppConfig.User = null;
            Socks5Proxy.CancelSystemProxy();
            LoginWindow window = new LoginWindow();
            // The login window becomes the application's main window and is shown before this one
            // closes, so an open window remains.
            Application.Current.MainWindow = window;
            window.Show();
            notifyIcon.Dispose();
            Close();
        }

        private void btn_home_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute = true hands the URL to the default browser instead of starting it
            // as a program.
            Process.Start(new ProcessStartInfo(AppConfig.Link.Register) { UseShellExecute = true });
        }

        private void btn_huiyuan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UserType "0" gets a confirm prompt followed by the same logout path as
                // QuitClick, instead of the payment page.
                if (AppConfig.User?.UserType == "0")
                {
                    if (!MessageBoxHelper.ShowConfirm(this, common.LanguageHelper.Instance().GetTranslation("092")))
                    {
                        return;
                    }

                    taskTimer?.Stop();
                    AppConfig.User = null;
                    Socks5Proxy.CancelSystemProxy();
                    LoginWindow window = new LoginWindow();
                    Application.Current.MainWindow = window;
                    window.Show();
                    notifyIcon.Dispose();
                    Close();
                    return;
                }
                // The token is appended with "&", so the Pay link must already hold a query
                // string. Any exception, such as a null user, is swallowed by the empty catch.
                Process.Start(new ProcessStartInfo(AppConfig.Link.Pay + $"&token={AppConfig.User.UserStr}") { UseShellExecute = true });
            }
            catch { }
        }

        private void btn_mima_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same branch as btn_huiyuan_Click: UserType "0" is sent to logout instead of the
                // password page.
                if (AppConfig.User?.UserType == "0")
                {
                    if (!MessageBoxHelper.ShowConfirm(this, common.LanguageHelper.Instance().GetTranslation("092")))
                    {
                        return;
                    }

                    taskTimer?.Stop();
                    AppConfig.User = null;
                    Socks5Proxy.CancelSystemProxy();
                    LoginWindow window = new LoginWindow();
                    Application.Current.MainWindow = window;
                    window.Show();
                    notifyIcon.Dispose();
                    Close();
                    return;
                }
                Process.Start(new ProcessStartInfo(AppConfig.Link.Changepassword + $"&token={AppConfig.User.UserStr}") { UseShellExecute = true });
            }
            catch { }
        }

        private void btn_customer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the pay and password links, this one appends the token with "?", so the
                // Customer link must not already hold a query string.
                Process.Start(new ProcessStartInfo(AppConfig.Link.Customer + $"?token={AppConfig.User.UserStr}") { UseShellExecute = true });
            }
            catch { }
        }

        private void Btn_help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo($"{AppConfig.Link.Help}") { UseShellExecute = true });
            }
            catch { }
        }

        private void Select1_Click(object sender, RoutedEventArgs e)
        {
            // The radio images are mirrored in Select2_Click. Only the selected option shows the
            // filled image.
            BitmapImage imageBrushNor = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_nor.png"));
            BitmapImage imageBrushSel = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_sel.png"));
            this.img_hide.Source = imageBrushSel;
            img_quit.Source = imageBrushNor;
            this.quitType = 1;
        }

        private void Select2_Click(object sender, RoutedEventArgs e)
        {
            BitmapImage imageBrushNor = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_nor.png"));
            BitmapImage imageBrushSel = new BitmapImage(new Uri("pack://application:,,,/image/ic_radio_sel.png"));
            this.img_hide.Source = imageBrushNor;
            img_quit.Source = imageBrushSel;
            this.quitType = 2;
        }

        private void CancelSelectClick(object sender, RoutedEventArgs e)
        {
            this.gridClose.Visibility = Visibility.Collapsed;
        }

        private void OKSelectClick(object sender, RoutedEventArgs e)
        {
            this.gridClose.Visibility = Visibility.Collapsed;
            // Choice 1 only minimizes. Window_StateChanged then hides the window from the taskbar
            // and keeps the tray icon.
            if (this.quitType == 1)
            {
                this.WindowState = WindowState.Minimized;
                return;
            }

            taskTimer?.Stop();
            Socks5Proxy.CancelSystemProxy();
            notifyIcon.Dispose();
            Close();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                // Leaves the window reachable only from the tray icon. The double-click handler
                // set up in the constructor restores it.
                ShowInTaskbar = false;
                notifyIcon.Visible = true;
            }
        }

        /// <summary>
        /// Runs on whatever thread THGHttp calls back on. Each branch posts its UI work through
        /// Dispatcher.BeginInvoke and returns, so one key never reaches a later branch.
        /// </summary>
        public void Success(string key, string result)
        {
            if (key == "line_list")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                    try
                    {
                        // The reply must be a JSON array of line objects. A parse or field error
                        // is swallowed; lineListAll then keeps the lines added before the error,
                        // and HandleLines does not run.
                        JArray linesArray = JArray.Parse(result);
                        // Cleared first, so a refetch after a language change replaces the lines
                        // instead of adding to them.
                        lineListAll.Clear();
                        for (int i = 0; i < linesArray.Count; i++)
                        {
                            JObject lineObj = linesArray[i].Value<JObject>();

                            // ping is shown with a unit appended; for example, ping "35" becomes
                            // delay "35ms".
                            LineBean lineBean = new LineBean
                            {
                                id = lineObj.Value<string>("id"),
                                flag = lineObj.Value<string>("flag"),
                                title = lineObj.Value<string>("title"),
                                is_free = lineObj.Value<int>("is_free"),
                                usable = lineObj.Value<int>("usable"),
                                summary = lineObj.Value<string>("summary"),
                                delay = lineObj.Value<string>("ping") + "ms",
                            };

                            lineListAll.Add(lineBean);
                        }

                        HandleLines();
                    }
                    catch (Exception)
                    {

                    }
                }));

                return;
            }

            if (key == "receive")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                    try
                    {
                        // Replaces the stored user with the receive reply, then redraws the
                        // receive button and the time left from it.
                        HttpHelper.SetUser(result);
                        SetReceiveState();
                        SetUserTime();
                    }
                    catch (Exception)
                    {

                    }
                }));

                return;
            }

            if (key == "connect_info")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Handed to SetConnectConfig on the UI thread, so the probe and connect steps
                    // it starts can touch controls.
                    SetConnectConfig(result);
                }));
                return;
            }

            if (key == "user_info")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    HttpHelper.SetUser(result);
                    SetUserTime();

                    // Cuts the proxy only when time runs out while connected on a paid line
                    // (is_free == 0). Free lines stay up with no time left.
                    if (AppConfig.User?.TimeLeft == 0 && AppConfig.IsConnected)
                    {
                        if (CurLine?.is_free == 0)
                        {
                            Socks5Proxy.CancelSystemProxy();
                            ResumeConnState();
                        }
                    }
                }));
                return;
            }
        }

        public void Failure(string key, string error)
        {
            if (key == "receive")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                }));

                // Shows the server's error text after the overlay close has been queued.
                MessageBoxHelper.ShowInfo(this, error);
            }

            if (key == "connect_info")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A failed connect_info request resets the connect button, so the user can try
                    // again.
                    ResumeConnState();
                    LoadingHelper.Instance.Hide(this);
                    MessageBoxHelper.ShowInfo(this, error);
                }));
            }

            if (key == "line_list")
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    LoadingHelper.Instance.Hide(this);
                }));
            }
        }

        /**
         * 全局模式
         */
        private void ModeClick1(object sender, RoutedEventArgs e)
        {
            // The mode is sent with each connect request, so it cannot change while a connection
            // is up.
            if (AppConfig.IsConnected)
            {
                MessageBoxHelper.ShowWarning(this, common.LanguageHelper.Instance().GetTranslation("091"));
                return;
            }
            // Mode "0" is global (see the comment above); ModeClick2 stores "1". getConnectInfo
            // sends the stored value as "mode".
            AppConfigHelper.SetVal("part", "0");
            ShowMode();
        }

        private void ModeClick2(object sender, RoutedEventArgs e)
        {
            if (AppConfig.IsConnected)
            {
                MessageBoxHelper.ShowWarning(this, common.LanguageHelper.Instance().GetTranslation("091"));
                return;
            }

            AppConfigHelper.SetVal("part", "1");
            ShowMode();
        }

        private void ShowMode()
        {
            // The "part" value decides which button is white and which image shows. Any value
            // other than "0" counts as the second mode.
            if (AppConfigHelper.GetVal("part", "0") == "0")
            {
                BitmapImage backNor = new BitmapImage(new Uri("pack://application:,,,/image/qiehuan_2.png"));
                this.btnModeGlobal.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                this.btnModeRule.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x34, 0xA2, 0xFF));
                img_mode.Source = backNor;
            }
            else
            {
                this.btnModeGlobal.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x34, 0xA2, 0xFF));
                this.btnModeRule.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                BitmapImage backSel = new BitmapImage(new Uri("pack://application:,,,/image/qiehuan_1.png"));
                this.img_mode.Source = backSel;
            }
        }

        public void DoConnect()
        {
            // Cleared so a new connect starts without exclusions left over from an earlier
            // attempt's failed probes.
            ignoreServerIds = "";
            BitmapImage back = new BitmapImage(new Uri("pack://application:,,,/image/lianjie_2b.png"));
            this.connBg.Source = back;
            tbState.Text = common.LanguageHelper.Instance().GetTranslation("029");
            // The button stays disabled from ConnClick until SetConnectConfig, Failure or
            // BeginConnect re-enables it.
            getConnectInfo();
        }

        /**
         * 连接按钮
         */
        private void ConnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled at once to block repeated clicks while a request is in flight.
                // ResumeConnState or BeginConnect turns it back on.
                this.btConn.IsEnabled = false;
                if (AppConfig.IsConnected)
                {
                    CloseLink();
                }
                else
                {
                    // Refuses to connect with no line chosen, because getConnectInfo sends
                    // CurLine?.id as line_id.
                    if (string.IsNullOrEmpty(CurLine?.id))
                    {
                        this.ResumeConnState();
                        MessageBoxHelper.ShowWarning(this, common.LanguageHelper.Instance().GetTranslation("027"));
                        return;
                    }
                    DoConnect();
                }
            }
            catch
            {
                this.ResumeConnState();
            }
        }

        /// <summary>
        /// CurLine may be null here, in which case line_id is sent as null. ConnClick checks for
        /// this before calling DoConnect.
        /// </summary>
        private async void getConnectInfo()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                { "token", AppConfig.User?.Token },
                { "line_id", CurLine?.id },
                { "mode", AppConfigHelper.GetVal("part", "0") },
                { "ignore_server_ids", ignoreServerIds },
            };

            // The request is sent on a background task. The reply arrives in Success or Failure
            // under connect_info.
            await Task.Run(() =>
            {
                THGHttp getInfo = new THGHttp("connect_info", dict, this, 5);
                getInfo.AsyncRequest();
            });
        }

        private void CloseLink()
        {
            // Clears the system proxy on a separate thread, then calls Socks5Proxy.Delay(500)
            // before resetting the UI and marking the client disconnected.
            Thread thread = new Thread(() =>
            {
                Socks5Proxy.CancelSystemProxy();
            });
            thread.Start();
            Socks5Proxy.Delay(500);
            ResumeConnState();
            AppConfig.IsConnected = false;
        }

        private void BeginConnect()
        {
            // Sets XRAY_LOCATION_ASSET for this process only, pointing it at the Resources folder,
            // before xray starts.
            EnvironmentVariableHelper.SetProcessEnvironmentVariable("XRAY_LOCATION_ASSET", System.Windows.Forms.Application.StartupPath + @"\Resources");
            string xrayPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "xray.exe");
            string configPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources", "config.json");
            try
            {
                XrayHandler.StartXray(xrayPath, configPath);
                Socks5Proxy.SetSocks5Proxy("127.0.0.1", local_port);
                Socks5Proxy.Delay(500);
                this.connState.Visibility = Visibility.Visible;
                tbState.Text = common.LanguageHelper.Instance().GetTranslation("025");
                // Marked connected only after xray starts and the proxy is set. Only
                // FileNotFoundException is handled here; other exceptions go back to the caller.
                AppConfig.IsConnected = true;
                this.btConn.IsEnabled = true;
            }
            catch (FileNotFoundException)
            {
                // 捕获文件未找到的异常
                MessageBoxHelper.ShowError(this, common.LanguageHelper.Instance().GetTranslation("023"));
                ResumeConnState();
            }
        }

        private void ResumeConnState()
        {
            // Returns the connect control to idle: idle image, state marker hidden, button enabled
            // and idle status text.
            BitmapImage back = new BitmapImage(new Uri("pack://application:,,,/image/lianjie_1b.png"));
            this.connBg.Source = back;
            this.connState.Visibility = Visibility.Hidden;
            this.btConn.IsEnabled = true;
            tbState.Text = common.LanguageHelper.Instance().GetTranslation("026");
        }

        public void UserApiSuccess(string result)
        {
            // Updates the user and starts xray with the config.json and local_port already on
            // hand, without requesting connect info again.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                HttpHelper.SetUser(result);
                SetUserTime();
                LoadingHelper.Instance.Hide(this);
                BeginConnect();
            }));
        }

        public void UserApiFailure(string error)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LoadingHelper.Instance.Hide(this);
                MessageBoxHelper.ShowError(this, common.LanguageHelper.Instance().GetTranslation("006"));
            }));
        }

        private void SelectLine_Click()
        {
            // Does nothing when no item is selected.
            if (this.LineList.SelectedIndex >= 0)
            {
                LineBean bean = this.LineList.SelectedItem as LineBean;
                // Saves the choice as JSON under choose_line. HandleLines reads it back to
                // reselect the line after the list reloads or the tab changes.
                string json = JsonConvert.SerializeObject(new Dictionary<string, string>
                    {
                         { "line_id", bean?.id },
                         { "line_name", bean?.title },
                    });
                AppConfigHelper.SetVal("choose_line", json);
                CurLine = bean;
                SetCurLine(CurLine);
            }
        }

        private void SelectItemLineClick(object sender, RoutedEventArgs e)
        {
            // Selection is blocked while a connect is in progress (button disabled) or while
            // connected, so CurLine cannot change under a live connection.
            if (!this.btConn.IsEnabled)
            {
                return;
            }

            if (AppConfig.IsConnected)
            {
                return;
            }
            SelectLine_Click();
        }

        private void SelectItemLineDoubleClick(object sender, RoutedEventArgs e)
        {
            if (!this.btConn.IsEnabled)
            {
                return;
            }
            
            // Disabled before the work below. Double-clicking the line already connected only
            // re-enables the button; another line disconnects, selects that line and connects
            // again.
            this.btConn.IsEnabled = false;
            if (AppConfig.IsConnected)
            {
                if ((this.LineList.SelectedItem as LineBean)?.id == CurLine?.id)
                {
                    this.btConn.IsEnabled = true;
                    return;
                }
                // CloseLink calls ResumeConnState, which re-enables the button before DoConnect
                // sets the connecting state.
                CloseLink();
            }
            SelectLine_Click();
            DoConnect();
        }

        public void HandleLines()
        {
            string json = AppConfigHelper.GetVal("choose_line", "");
            Dictionary<string, string> bean = null;
            if (!string.IsNullOrEmpty(json))
            {
                bean = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }

            // Tab "1" lists lines with is_free == 1 and tab "2" lists lines with is_free == 0; any
            // other value lists none.
            string keyLineType = AppConfigHelper.GetVal("key_line_type", "1");
            List<LineBean> lineList = new List<LineBean>();
            int num = -1;
            int selectedIndex = -1;
            // The source is cleared before the filtered list is built, and the new list is set
            // only once it is complete.
            this.LineList.ItemsSource = null;
            foreach (var item in lineListAll)
            {
                if ((keyLineType == "1" && item.is_free == 1) || (keyLineType == "2" && item.is_free == 0))
                {
                    lineList.Add(item);
                    // num is the index of the item within the filtered list, not within
                    // lineListAll. For lines [free A, VIP B, free C] on tab "1" with C saved, the
                    // list is [A, C] and selectedIndex becomes 1.
                    num++;
                    if (bean != null && bean.ContainsKey("line_id"))
                    {
                        // CurLine changes only when a listed line matches the saved id. If none
                        // matches, CurLine keeps its earlier value.
                        if (bean["line_id"].Equals(item.id))
                        {
                            CurLine = item;
                            selectedIndex = num;
                            SetCurLine(CurLine);
                        }
                    }
                }
            }
            this.LineList.ItemsSource = lineList;
            // The index is set once the items are there; an empty list would reset it to -1.
            LineList.SelectedIndex = selectedIndex;
            if (LineList.SelectedIndex > -1)
            {
                // Scrolls so the saved line is visible after a reload.
                LineList.ScrollIntoView(LineList.Items[LineList.SelectedIndex]);
            }
        }

        public void LineTypeChoose(object sender, RoutedEventArgs e)
        {
            string keyLineType = AppConfigHelper.GetVal("key_line_type", "1");
            // The tab is read from the clicked button's Tag, so each tab button's Tag must hold
            // its type value.
            string clickedType = (sender as Button).Tag.ToString();
            // Clicking the tab already active does nothing, which saves a rebuild of the list.
            if (clickedType != keyLineType)
            {
                AppConfigHelper.SetVal("key_line_type", clickedType);
                HandleLines();
                RefreshUI();
            }
        }

        public void RefreshUI()
        {
            string keyLineType = AppConfigHelper.GetVal("key_line_type", "1");
            // The active tab gets the blue fill and white text; the other gets the reverse. Tab
            // "1" is the free tab and any other value highlights the VIP tab.
            if (keyLineType == "1")
            {
                ButtonFree.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2798EE"));
                ButtonFree.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFFFF"));
                ButtonVip.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFFFF"));
                ButtonVip.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2798EE"));
                return;
            }
            ButtonVip.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2798EE"));
            ButtonVip.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFFFF"));
            ButtonFree.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFFFF"));
            ButtonFree.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2798EE"));
        }
    }
}
