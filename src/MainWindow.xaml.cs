/*
 * Hosts the browser tabs: UcMainWindow tabs for the site's own session and UcBrowserWindow tabs
 * for web accounts. Each tab gets delegates back into this window, so its page can open tabs, log
 * in and open accounts. Every such entry point queues its work with Dispatcher.BeginInvoke, so it
 * can be called from any thread while the tabs are still built on the UI thread. Login stores the
 * account in GlobalConf, which OpenAccount later needs to find the cache folder.
 */
using CefSharp;
using Main.View;
using Sphecidae.Core.Conf;
using Sphecidae.Core.Entity;
using Sphecidae.Core.Util;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Main
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑：地址栏和Tab页
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once, on the first login, and kept for the life of the window.
        /// </summary>
        private DistributeTaskWindow distributeTaskWindow;

        public MainWindow()
        {
            InitializeComponent();
            // Queued, so the first tab appears only after the constructor returns and the
            // dispatcher runs the action.
            NewMainTab(GarmetiaUtil.url("/"), RequestSessionSetting.GarmetiaUserSetting);
        }

        /// <summary>
        /// 选中Tab的UcMainWindow或UcBrowserWindow
        /// </summary>
        private object SelectedTab => (tabControl.SelectedItem as TabItem)?.Content;

        private TabItem AddTab(UserControl tab, string header)
        {
            // New tabs are always selected, so ShowAddress updates the address box for them at
            // once.
            TabItem item = new TabItem() { Header = header, Content = tab };
            tabControl.Items.Add(item);
            tabControl.SelectedItem = item;
            return item;
        }

        private void ShowAddress(TabItem item, string url)
        {
            // Address changes from a background tab are dropped; the box catches up through
            // GetMainUrl when that tab is selected.
            if (tabControl.SelectedItem == item)
            {
                addressBox.Text = url;
            }
        }

        private void NewMainTab(string url, RequestSessionSetting setting)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UcMainWindow tab = new UcMainWindow();
                // The header shows the URL until the page reports a title; the closures capture
                // item, so each tab updates only its own TabItem.
                TabItem item = AddTab(tab, url);
                tab._MainTabTitleSetting = title => item.Header = title;
                tab._MainTabUrlSetting = address => ShowAddress(item, address);
                tab._NewTab = NewTab;
                // Only main tabs get _NewMainTab; account tabs can open plain tabs only.
                tab._NewMainTab = NewMainTab;
                tab._UpdateLoginUserInfo = UpdateLoginUserInfo;
                tab._AddWebAccountHandler = AddWebAccount;
                tab._StartOpenAccount = StartOpenAccount;
                tab.InitMain(url, setting);
            }));
        }

        private void NewTab(string url, RequestSessionSetting setting)
        {
            // Popups and links open as account-style tabs titled with their URL, in whatever
            // session the caller passes.
            Dispatcher.BeginInvoke(new Action(() => OpenAccountTab(url, url, setting)));
        }

        private void OpenAccountTab(string url, string header, RequestSessionSetting setting)
        {
            UcBrowserWindow tab = new UcBrowserWindow(url, setting);
            TabItem item = AddTab(tab, header);
            tab._MainTabTitleSetting = title => item.Header = title;
            tab._MainTabUrlSetting = address => ShowAddress(item, address);
            tab._NewTab = NewTab;
            tab._UpdateLoginUserInfo = UpdateLoginUserInfo;
            tab._AddWebAccountHandler = AddWebAccount;
            tab._StartOpenAccount = StartOpenAccount;
            tab.InitAccountMain(url);
            tab.InitTool();
        }

        private void OpenAccount(WebAccountLoginDto account)
        {
            // Needs GlobalConf.accountSetting, so accounts open only after UpdateLoginUserInfo has
            // run; each pair of user and web account gets its own cache folder.
            OpenAccountTab(account.Url, account.Name, new RequestSessionSetting()
            {
                CachePath = GarmetiaUtil.cachePath(GlobalConf.accountSetting.UserInfo.UserId, account.WebAccountId),
                CookieData = account.CookieData,
                UserAgent = account.UserAgent,
            });
        }

        private void StartOpenAccount(WebAccountLoginDto account)
        {
            Dispatcher.BeginInvoke(new Action(() => OpenAccount(account)));
        }

        private void AddWebAccount(WebAccountLoginDto account, IJavascriptCallback callback)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OpenAccount(account);
                // Answers the page with code 200 and message success once the tab has been added.
                callback.ExecuteAsync(new { code = 200, message = "success" });
            }));
        }

        /// <summary>
        /// 登录：设置当前账户，并为该账户打开分发任务窗口
        /// </summary>
        private void UpdateLoginUserInfo(UserInfo userInfo)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The token used for service calls is the one carried inside the login JSON.
                GlobalConf.accountSetting = new AccountSetting() { UserInfo = userInfo, Token = userInfo.Token };
                if (distributeTaskWindow == null)
                {
                    distributeTaskWindow = new DistributeTaskWindow(GlobalConf.accountSetting);
                    distributeTaskWindow.Show();
                }
            }));
        }

        private void AddressBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter loads the typed text in the selected tab, whichever kind of tab it is.
            if (e.Key == Key.Enter)
            {
                (SelectedTab as UcMainWindow)?.Load(addressBox.Text);
                (SelectedTab as UcBrowserWindow)?.Load(addressBox.Text);
            }
        }

        private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The preview event fires before the focused control sees the key; F4 toggles the
            // toolbox of account tabs only.
            if (e.Key == Key.F4)
            {
                (SelectedTab as UcBrowserWindow)?.SwitchToolbox();
            }
        }

        private void TabControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the address of the newly selected tab, read from whichever kind of control it
            // holds.
            addressBox.Text = (SelectedTab as UcMainWindow)?.GetMainUrl() ?? (SelectedTab as UcBrowserWindow)?.GetMainUrl();
        }

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            foreach (TabItem item in tabControl.Items)
            {
                (item.Content as UcMainWindow)?.Dispose();
                (item.Content as UcBrowserWindow)?.Dispose();
            }
        }
    }
}
