/*
 * Hosts an embedded CefSharp browser inside a tab and connects it to the host window through
 * delegates. The owner sets the delegate fields, then calls InitMain once with the start address
 * and session settings. InitMain installs the handlers, exposes a script bridge named mainFrame,
 * restores saved cookies once the browser is ready and finally starts navigation. Title and
 * address changes are passed to the UI thread through the Dispatcher, and the last main-frame
 * address is cached for GetMainUrl.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using Newtonsoft.Json.Linq;

using System.Windows.Threading;
using NLog;
using Sphecidae.Core.Entity;
using Sphecidae.Main.handler;
using Sphecidae.Main.script;
using Main.handler;
using Main.script;

namespace Main.View
{
    /// <summary>
    /// UcMainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UcMainWindow
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        #region js交互

        /// <summary>
        /// Read each time the title changes, so it may be assigned at any time; a null value is
        /// skipped.
        /// </summary>
        public ScriptDelegateHelper.MainTabTitleSettingDelegate _MainTabTitleSetting;

        /// <summary>
        /// Called right after the title callback with the browser's current address.
        /// </summary>
        public ScriptDelegateHelper.MainTabUrlSettingDelegate _MainTabUrlSetting;


        /// <summary>
        /// These delegates are copied into the handlers and script bridge when InitMain runs, so
        /// they must be assigned first; later reassignment does not reach those objects.
        /// </summary>
        public ScriptDelegateHelper.NewTabDelegate _NewTab;

        public ScriptDelegateHelper.NewTabDelegate _NewMainTab;


        public ScriptDelegateHelper.UpdateLoginUserInfoDelegate _UpdateLoginUserInfo;

        public ScriptDelegateHelper.AddWebAccountHandlerDelegate _AddWebAccountHandler;

        public ScriptDelegateHelper.StartOpenAccountDelegate _StartOpenAccount;
        #endregion

        public long TabNo { get; set; }
        private WebAccountLoginDto accountInfo;

        public UcMainWindow()
        {
            InitializeComponent();
        }

        public void InitMain(string initUrl, RequestSessionSetting requestSessionSetting)
        {
            // Seeds the cached address so GetMainUrl has a value before the first frame load
            // starts.
            addressUrl = initUrl;

            // A new context is built on every call with cookies and preferences not persisted, and
            // its cache lives under the session's own path.
            RequestContextSettings requestContextSettings = new RequestContextSettings();
            requestContextSettings.PersistSessionCookies = false;
            requestContextSettings.PersistUserPreferences = false;
            requestContextSettings.CachePath = requestSessionSetting.CachePath;

            mainBrowser.LifeSpanHandler = new NewTabPageHandler(_NewTab, requestSessionSetting);
            mainBrowser.LoadHandler = new MyLoadHandler();
            mainBrowser.RequestHandler = new MyMainRequestHandler(requestSessionSetting);
            mainBrowser.DownloadHandler = new MyDownLoadFileHandler();

            BindingOptions bindingOptions = new BindingOptions();
            // Keeps .NET member names unchanged, so page script must call the bridge methods with
            // their exact casing.
            bindingOptions.CamelCaseJavascriptNames = false;
            var scriptCallbackHelper = new ScriptCallbackManager(mainBrowser, _NewTab,
                _UpdateLoginUserInfo);
            scriptCallbackHelper._AddWebAccountHandler = _AddWebAccountHandler;
            scriptCallbackHelper._StartOpenAccount = _StartOpenAccount;
            scriptCallbackHelper._NewMainTab = _NewMainTab;
            // Registered as asynchronous, so calls from page script on mainFrame return promises
            // instead of blocking.
            mainBrowser.JavascriptObjectRepository.Register("mainFrame", scriptCallbackHelper, true, bindingOptions);

            mainBrowser.TitleChanged += (o, args) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    //更新 tab 标题
                    string titleValue = args.NewValue.ToString();

                    _MainTabTitleSetting?.Invoke(titleValue);

                    _MainTabUrlSetting(mainBrowser.WebBrowser.Address);
                }));
            };

            // Cookies are written only after the browser reports it is initialized, and only when
            // saved cookie data is non-empty.
            mainBrowser.IsBrowserInitializedChanged += (sender, args) =>
            {
                if (mainBrowser.IsBrowserInitialized
                    && !string.IsNullOrEmpty(requestSessionSetting.CookieData))
                {
                    var cookieManager = mainBrowser.GetCookieManager();
                    ResumeCookie(cookieManager, initUrl, requestSessionSetting.CookieData);
                }
            };

            mainBrowser.FrameLoadStart += (s, ex) =>
            {
                log.Debug("FrameLoadStart； url={0}", ex.Url);
                // Only the top-level frame updates the cached address, so loads inside iframes do
                // not overwrite it.
                if (ex.Frame.IsMain)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        addressUrl = ex.Url;
                    }));
                }
            };

            mainBrowser.FrameLoadEnd += (s, ex) =>
            {
                log.Debug("FrameLoadEnd； url={0}", ex.Url);
            };

            mainBrowser.RequestContext = new RequestContext(requestContextSettings);

            MenuHandler menuHandler = new MenuHandler();
            mainBrowser.MenuHandler = menuHandler;

            // Set last so that navigation begins only after every handler and the request context
            // are in place.
            mainBrowser.Address = initUrl;
        }

        public void Load(string url)
        {
            this.mainBrowser.Address = url;
        }

        public void Forward()
        {
            if (this.mainBrowser.CanGoForward)
            {
                this.mainBrowser.Forward();
            }
        }

        public void Back()
        {
            if (this.mainBrowser.CanGoBack)
            {
                this.mainBrowser.Back();
            }
        }

        public void Reload()
        {
            this.mainBrowser.Reload();
        }

        #region 获取UI
        public string GetMainTitle()
        {
            return this.mainBrowser.Title;
        }

        private string addressUrl;
        public string GetMainUrl()
        {
            return addressUrl;
        }
        #endregion

        private void UcMainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Disposal is queued on the UI thread, and the IsDisposed check makes a second call do
            // nothing.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!mainBrowser.IsDisposed)
                {
                    mainBrowser.Dispose();
                }
            }));
        }


        /// <summary>
        /// cookieData must be a JSON array of objects that each carry Domain, Path, Name and Value.
        /// For example, an entry with Secure "true" and no Expires yields a secure, non-HttpOnly
        /// cookie with no expiry. Missing flags default to false.
        /// </summary>
        private void ResumeCookie(ICookieManager cookieManager, string url, string cookieData)
        {
            JArray cookieArr = JArray.Parse(cookieData);
            foreach (var cookieInfo in cookieArr)
            {
                var cookie = new Cookie
                {
                    Domain = cookieInfo["Domain"].ToString(),

                    Path = cookieInfo["Path"].ToString(),
                    Name = cookieInfo["Name"].ToString(),
                    Value = cookieInfo["Value"].ToString(),

                    HttpOnly = cookieInfo["HttpOnly"] != null && "true".Equals(cookieInfo["HttpOnly"].ToString()),
                    Secure = cookieInfo["Secure"] != null && "true".Equals(cookieInfo["Secure"].ToString()),
                };
                // Creation, LastAccess and Expires are optional. Blank values are skipped, and the
                // others are parsed with DateTime.Parse under the current culture.
                if (cookieInfo["Creation"] != null
                    && !string.IsNullOrWhiteSpace(cookieInfo["Creation"].ToString()))
                {
                    cookie.Creation = DateTime.Parse(cookieInfo["Creation"].ToString());
                }

                if (cookieInfo["LastAccess"] != null
                   && !string.IsNullOrWhiteSpace(cookieInfo["LastAccess"].ToString()))
                {
                    cookie.LastAccess = DateTime.Parse(cookieInfo["LastAccess"].ToString());
                }

                if (cookieInfo["Expires"] != null
                    && !string.IsNullOrWhiteSpace(cookieInfo["Expires"].ToString()))
                {
                    cookie.Expires = DateTime.Parse(cookieInfo["Expires"].ToString());
                }

                // Waiting on each write stores the cookies one at a time in array order; a parse
                // error in any entry throws and leaves the remaining entries unset.
                cookieManager.SetCookieAsync(url, cookie).Wait();
            }
        }
    }
}
