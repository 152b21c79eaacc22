/*
 * Hosts one browser tab made of two Chromium views: the main browser, which loads a site under a
 * per-tab session (cache path, request handler, restored cookies), and a side toolbox browser that
 * always runs under the shared RequestSessionSetting.GarmetiaUserSetting. InitAccountMain and
 * InitTool wire the handlers and bind script objects, so the public delegate fields must be set
 * before either is called. Page script reaches the host through the bound mainFrame and toolbox
 * objects. The toolbox can read the main page through GetWebsiteInfo and GetMainUrl and can close
 * itself through CloseToolbox. Whether the toolbox column is open is kept in the static
 * toolboxState, which every tab shares.
 */
using CefSharp;
using CefSharp.Wpf;
using Main.handler;
using Main.script;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Sphecidae.Core.Entity;
using Sphecidae.Core.JSInterface;
using Sphecidae.Core.JSInterface.Extends;
using Sphecidae.Core.Util;
using Sphecidae.Main.handler;
using Sphecidae.Main.script;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static Main.script.ScriptDelegateHelper;

namespace Main.View
{
    /// <summary>
    /// ucBrowserWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UcBrowserWindow : UserControl
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        public ScriptDelegateHelper.MainTabTitleSettingDelegate _MainTabTitleSetting;
        public ScriptDelegateHelper.MainTabUrlSettingDelegate _MainTabUrlSetting;
        public ScriptDelegateHelper.NewTabDelegate _NewTab;
        public ScriptDelegateHelper.UpdateLoginUserInfoDelegate _UpdateLoginUserInfo;
        public ScriptDelegateHelper.AddWebAccountHandlerDelegate _AddWebAccountHandler;
        public ScriptDelegateHelper.StartOpenAccountDelegate _StartOpenAccount;

        /// <summary>
        /// Tab序号
        /// </summary>
        public long TabNo { get; set; }
        private WebAccountLoginDto accountInfo;
        private RequestSessionSetting sessionSetting;
        /// <summary>
        /// Page loaded into the toolbox by the parameterless SwitchToolbox; each
        /// SwitchToolbox(channel, url) call replaces it.
        /// </summary>
        private string toolboxUrl = GarmetiaUtil.url("/toolbox/index");
        /// <summary>
        /// Main-frame URL recorded at the last load start; it starts as the initial URL and is what
        /// GetMainUrl returns.
        /// </summary>
        private string addressUrl;
        /// <summary>
        /// toolbox页面头部频道
        /// </summary>
        private int toolboxChannel;
        private Window parentWindow;

        /// <summary>
        /// Static, so one open/closed state is shared by all tabs: a new tab reads it in its
        /// constructor to size its toolbox column, and every switch or close in any tab updates it.
        /// </summary>
        public static bool toolboxState = false;

        public UcBrowserWindow()
        {
        }

        /// <summary>
        /// The session setting kept here is used later by InitAccountMain for the cache path, the
        /// request handler, restored cookies and popup tabs.
        /// </summary>
        public UcBrowserWindow(string initUrl, RequestSessionSetting requestSessionSetting)
        {
            InitializeComponent();
            this.addressUrl = initUrl;
            this.sessionSetting = requestSessionSetting;
            // An open toolbox column is 300 wide and a closed one is 0; the splitter's visibility
            // follows the same state.
            this.toolColumn.Width = toolboxState ? new GridLength(300) : new GridLength(0);
            this.toolboxSplitter.Visibility = toolboxState ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 初始化页面打开账号
        /// </summary>
        public void InitAccountMain(string initUrl)
        {
            // Overwrites the URL given to the constructor; this is the address loaded at the end
            // of the method.
            this.addressUrl = initUrl;
            // Session cookies and preferences are not persisted, and storage goes to the cache
            // path of this tab's own session setting.
            var requestSettings = new RequestContextSettings
            {
                //NOTE: Persiste session must be disabled to use different user/ passwords for the same Url.
                PersistSessionCookies = false,
                PersistUserPreferences = false,
                CachePath = sessionSetting.CachePath,//希望每个账号持久化cookies
            };
            //接收中间弹出的页面
            mainBrowser.LifeSpanHandler = new NewTabPageHandler(NewTab, sessionSetting);
            //处理加载状态变更的情况，top插值的基础web页面，左侧icon的实现
            mainBrowser.LoadHandler = new MyLoadHandler();
            //UserAgent、RequestId处理
            mainBrowser.RequestHandler = new MyMainRequestHandler(sessionSetting);
            //下载处理
            mainBrowser.DownloadHandler = new MyDownLoadFileHandler();
            BindingOptions bindingOptions = new BindingOptions() { CamelCaseJavascriptNames = false };
            // The delegate fields are read now and copied into the bound object, so
            // _UpdateLoginUserInfo, _AddWebAccountHandler and _StartOpenAccount must already be
            // set by the creator; the bound object does not see later changes.
            var mainFrameCallbackMgr = new ScriptCallbackManager(mainBrowser, NewTab, _UpdateLoginUserInfo);
            mainFrameCallbackMgr._AddWebAccountHandler = _AddWebAccountHandler;
            mainFrameCallbackMgr._StartOpenAccount = _StartOpenAccount;
            // Exposed to page script as the async object mainFrame; CamelCaseJavascriptNames =
            // false keeps the C# method names unchanged in script.
            mainBrowser.JavascriptObjectRepository.Register("mainFrame",
                mainFrameCallbackMgr,
                isAsync: true, options: bindingOptions);
            // Both callbacks are queued on the dispatcher, and the current address is passed along
            // with every title change.
            mainBrowser.TitleChanged += delegate (object o, DependencyPropertyChangedEventArgs args)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var title = args.NewValue.ToString();
                    _MainTabTitleSetting?.Invoke(title);
                    _MainTabUrlSetting(mainBrowser.WebBrowser.Address);
                }));
            };
            // Cookies are restored only once the browser is initialized and only when stored
            // cookie data exists; they are all written for the initial URL.
            mainBrowser.IsBrowserInitializedChanged += (sender, args) =>
            {
                if (mainBrowser.IsBrowserInitialized && !string.IsNullOrEmpty(sessionSetting.CookieData))
                {
                    ResumeCookie(mainBrowser.GetCookieManager(), initUrl, sessionSetting.CookieData);
                }
            };
            mainBrowser.FrameLoadStart += (s, ex) =>
            {
                log.Debug($"FrameLoadStart； url={ex.Url}");
                // Only main-frame loads update addressUrl, so iframes do not change what
                // GetMainUrl reports.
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
                log.Debug($"FrameLoadEnd； url={ex.Url}");
            };
            // The request context is assigned before Address, so the first load already uses this
            // tab's context.
            mainBrowser.RequestContext = new RequestContext(requestSettings);
            var menuHandler = new MenuHandler();
            menuHandler.mainWindow = this.parentWindow;
            menuHandler.tabWindow = this;
            mainBrowser.MenuHandler = menuHandler;
            mainBrowser.Address = addressUrl;
            // Reloads the toolbox for the newly opened page; nothing happens if the toolbox
            // browser is not yet initialized.
            RefreshToolbox();
        }

        public void InitTool()
        {
            // Unlike the main browser, the toolbox always uses the shared
            // RequestSessionSetting.GarmetiaUserSetting for cache and requests, whatever site the
            // tab shows.
            var requestSettings = new RequestContextSettings
            {
                //NOTE: Persiste session must be disabled to use different user/ passwords for the same Url.
                PersistSessionCookies = false,
                PersistUserPreferences = false,
                CachePath = RequestSessionSetting.GarmetiaUserSetting.CachePath,//希望每个账号持久化cookies
            };
            //接收中间弹出的页面
            toolBrowser.LifeSpanHandler = new OpenPageSelf();
            //处理加载状态变更的情况，top插值的基础web页面，左侧icon的实现
            toolBrowser.LoadHandler = new MyLoadHandler();
            //UserAgent、RequestId处理
            toolBrowser.RequestHandler = new MyMainRequestHandler(RequestSessionSetting.GarmetiaUserSetting);
            BindingOptions bindingOptions = new BindingOptions() { CamelCaseJavascriptNames = false };
            // The toolbox binding receives _NewTab directly, not the private NewTab that the main
            // browser's popups go through.
            var mainFrameCallbackMgr = new ToolboxScriptCallbackManager(_NewTab, _UpdateLoginUserInfo);
            mainFrameCallbackMgr._AddWebAccountHandler = _AddWebAccountHandler;
            mainFrameCallbackMgr._StartOpenAccount = _StartOpenAccount;
            // These three callbacks let toolbox script close the toolbox and read the main page's
            // details and URL.
            mainFrameCallbackMgr._CloseToolbox = CloseToolbox;
            mainFrameCallbackMgr._GetWebsiteInfo = GetWebsiteInfo;
            mainFrameCallbackMgr._GetMainUrl = GetMainUrl;
            toolBrowser.JavascriptObjectRepository.Register("toolbox",
                mainFrameCallbackMgr,
                isAsync: true, options: bindingOptions);
            toolBrowser.FrameLoadStart += (s, ex) =>
            {
                log.Debug($"FrameLoadStart； url={ex.Url}");
                if (ex.Frame.IsMain)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                    }));
                }
            };
            var menuHandler = new ToolboxMenuHandler();
            menuHandler.mainWindow = this.parentWindow;
            menuHandler.tabWindow = this;
            toolBrowser.MenuHandler = menuHandler;
            toolBrowser.Address = GarmetiaUtil.url("/toolbox/index");
        }

        /// <summary>
        /// 刷新toolbox(重新加载左侧购物栏里的内容)
        /// </summary>
        public void RefreshToolbox()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (toolBrowser.IsBrowserInitialized)
                {
                    toolBrowser.Reload();
                }
            }));
        }

        /// <summary>
        /// 切换左侧账户、预售等购物栏(按channel值切换)
        /// </summary>
        /// <param name="channel">频道：目前toolbox暴露的有account、shop两个频道</param>
        /// <param name="url">购物栏的url地址</param>
        public void SwitchToolbox(int channel, string url)
        {
            // toolboxUrl changes at once, while the channel and the layout change later on the
            // dispatcher.
            toolboxUrl = url;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Example with the toolbox closed and toolboxChannel 0: channel 1 differs, so its
                // URL loads and the column opens; calling with channel 1 again takes the
                // same-channel branch and closes it. Because toolboxChannel starts at 0, a first
                // call with channel 0 counts as the same channel.
                var oldChannel = toolboxChannel;//记录前一次channel频道
                toolboxChannel = channel;//更新为当前channel
                if (toolboxChannel == oldChannel)
                {//与上一次点击同频道
                    // The URL is loaded only when reopening, so closing keeps the current toolbox
                    // page.
                    if (toolboxState == false)
                    {// 处在关闭状态
                        toolBrowser.Address = toolboxUrl;
                    }
                    this.toolColumn.Width = new GridLength(toolboxState == true ? 0 : 300);
                    this.toolboxSplitter.Visibility = toolboxState == true ? Visibility.Collapsed : Visibility.Visible;
                    toolboxState = !toolboxState;//切换 展开/关闭toolbox购物栏
                }
                else
                {//与上一次点击不同频道
                    // A different channel always loads its URL and leaves the toolbox open, even
                    // if it was already open.
                    toolBrowser.Address = toolboxUrl;
                    if (toolboxState == false)
                    {// 处在关闭状态
                        this.toolColumn.Width = new GridLength(300);
                        this.toolboxSplitter.Visibility = Visibility.Visible;
                    }
                    toolboxState = true;//展开toolbox购物栏
                }
            }));
        }

        /// <summary>
        /// Toggles the toolbox without changing channel; the stored toolboxUrl is loaded only if
        /// the toolbox is closed and its browser is not initialized.
        /// </summary>
        public void SwitchToolbox()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (toolboxState == false && !toolBrowser.IsBrowserInitialized)
                {
                    toolBrowser.Address = toolboxUrl;
                }
                this.toolColumn.Width = new GridLength(toolboxState == true ? 0 : 300);
                this.toolboxSplitter.Visibility = toolboxState == true ? Visibility.Collapsed : Visibility.Visible;
                toolboxState = !toolboxState;//切换 展开/关闭toolbox购物栏
            }));
        }

        /// <summary>
        /// Forces the closed state whatever the current one is; the toolbox script reaches this
        /// through _CloseToolbox.
        /// </summary>
        public void CloseToolbox()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.toolColumn.Width = new GridLength(0);
                this.toolboxSplitter.Visibility = Visibility.Collapsed;
                toolboxState = false;
            }));
        }

        /// <summary>
        /// 获取主页面的网站信息。
        /// </summary>
        /// <returns>{
        ///  avatar：主页ICON，
        ///  name：主页name，
        ///  website：主页网站首页url参数，
        ///  mainUrl：主页当前页面url参数，
        ///  metaKeywords：metatag keywords,
        ///  metaDescription：metatag descrpition
        /// }</returns>
        public JObject GetWebsiteInfo(string paramData)
        {
            // The script returns a JSON string with the title, the current location and the
            // content of the description and keywords meta tags, compared case-insensitively; a
            // missing tag gives an empty string and a repeated one keeps the last match.
            string script = @"
(function () {
    var keywords = '';
    var description = '';
    document.head.querySelectorAll('meta').forEach(function(elem){        
        if (elem.name && elem.name.toLowerCase() == 'description'){
            description = elem.content;
        }
        else if (elem.name && elem.name.toLowerCase() == 'keywords'){
            keywords = elem.content;
        }
    });
    var result = {title:document.title, mainUrl:location.href, metaKeywords:keywords, metaDescription: description};
    return JSON.stringify(result);
})();
";
            var evaluateScriptTask = mainBrowser.GetBrowser().MainFrame.EvaluateScriptAsync(script);//异步
            // Blocks the caller until evaluation ends, so the result can be read synchronously.
            Task.WaitAny(evaluateScriptTask);
            JObject result = new JObject();
            // A faulted task or a failed script returns an empty object instead of throwing.
            if (evaluateScriptTask.IsFaulted || !evaluateScriptTask.Result.Success)
            {
                return new JObject();
            };
            JObject pageInfo = JsonConvert.DeserializeObject<JObject>(evaluateScriptTask.Result.Result as string);
            // avatar and website are always empty, and name carries the document title.
            result["avatar"] = "";
            result["name"] = (string)pageInfo["title"];
            result["mainUrl"] = (string)pageInfo["mainUrl"];
            result["website"] = "";
            result["metaKeywords"] = (string)pageInfo["metaKeywords"];
            result["metaDescription"] = (string)pageInfo["metaDescription"];
            return result;
        }

        public void Load(string url)
        {
            mainBrowser.Address = url;
        }

        public void Forward()
        {
            if (mainBrowser.CanGoForward)
                mainBrowser.Forward();
        }

        public void Back()
        {
            if (mainBrowser.CanGoBack)
                mainBrowser.Back();
        }

        public void Reload()
        {
            mainBrowser.Reload();
        }

        public string GetMainTitle()
        {
            return mainBrowser.Title;
        }

        /// <summary>
        /// Returns the URL recorded at the last main-frame load start, or the initial URL before
        /// any load has started.
        /// </summary>
        public string GetMainUrl()
        {
            return addressUrl;
        }

        private void UcBrowserWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Disposal is queued on the dispatcher, and each browser is disposed only if it is not
        /// already, so a second call does not dispose it again.
        /// </summary>
        public void Dispose()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!mainBrowser.IsDisposed)
                {
                    mainBrowser.Dispose();
                }
                if (!toolBrowser.IsDisposed)
                {
                    toolBrowser.Dispose();
                }
            }));
        }

        /// <summary>
        /// cookieData is a JSON array of objects. Domain, Path, Name and Value are read without
        /// checks, while HttpOnly, Secure and the three dates are optional. Every cookie is set
        /// against the same url, and each SetCookieAsync is waited on before the next cookie.
        /// </summary>
        private void ResumeCookie(ICookieManager cookieManager, string url, string cookieData)
        {
            var cookieArr = JsonConvert.DeserializeObject<JArray>(cookieData);
            foreach (var cookieInfo in cookieArr)
            {
                var cookie = new Cookie();
                cookie.Domain = cookieInfo["Domain"].ToString();
                cookie.Path = cookieInfo["Path"].ToString();
                cookie.Name = cookieInfo["Name"].ToString();
                
                //确保中文不乱码
                cookie.Value = UnicodeToString(cookieInfo["Value"].ToString());
                // Each flag is set only when its text equals "true"; a missing field leaves it
                // false.
                cookie.HttpOnly = cookieInfo["HttpOnly"] != null && "true".Equals(cookieInfo["HttpOnly"].ToString());
                cookie.Secure = cookieInfo["Secure"] != null && "true".Equals(cookieInfo["Secure"].ToString());
                // Dates are parsed with DateTime.Parse under the current culture and left unset
                // when missing or blank.
                if (cookieInfo["Creation"] != null && !string.IsNullOrWhiteSpace(cookieInfo["Creation"].ToString()))
                {
                    cookie.Creation = DateTime.Parse(cookieInfo["Creation"].ToString());
                }
                if (cookieInfo["LastAccess"] != null && !string.IsNullOrWhiteSpace(cookieInfo["LastAccess"].ToString()))
                {
                    cookie.LastAccess = DateTime.Parse(cookieInfo["LastAccess"].ToString());
                }
                if (cookieInfo["Expires"] != null && !string.IsNullOrWhiteSpace(cookieInfo["Expires"].ToString()))
                {
                    cookie.Expires = DateTime.Parse(cookieInfo["Expires"].ToString());
                }
                cookieManager.SetCookieAsync(url, cookie).Wait();
            }
        }

        /// <summary>
        /// 主要用于登录页面-后打开页面off，无response、request信息页面接received
        /// </summary>
        /// <param name="url"></param>
        /// <param name="requestSessionSetting"></param>
        private void NewTab(string url, RequestSessionSetting requestSessionSetting)
        {
            // DevMode selects the local service URL instead of the normal one.
            var siteUrl = Main.Properties.Settings.Default.DevMode ? Main.Properties.Settings.Default.GarmetiaServiceUrlLocal : Main.Properties.Settings.Default.GarmetiaServiceUrl;
            // Any URL not starting with http is treated as a path on the service site, so "a/b"
            // becomes siteUrl + "/a/b".
            if (!url.StartsWith("http"))
            {
                url = siteUrl + "/" + url;
            }
            // Pages on the service site open with the shared
            // RequestSessionSetting.GarmetiaUserSetting session, and every other URL keeps this
            // tab's session.
            if (IsUnderSiteUrl(url, siteUrl))
            {
                _NewTab(url, RequestSessionSetting.GarmetiaUserSetting);
            }
            else
            {
                _NewTab(url, sessionSetting);
            }
        }

        private static bool IsUnderSiteUrl(string url, string siteUrl)
        {
            if (string.IsNullOrEmpty(siteUrl) || !url.StartsWith(siteUrl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // An exact match, or a siteUrl that ends in a slash, already ends on a boundary.
            if (url.Length == siteUrl.Length || siteUrl.EndsWith("/"))
            {
                return true;
            }
            char next = url[siteUrl.Length];
            return next == '/' || next == '?' || next == '#';
        }

        /// <summary>
        /// The regex accepts only strings made wholly of six-character groups whose second
        /// character is u, followed by four hex digits; anything else, including an empty string,
        /// is returned unchanged.
        /// </summary>
        public static String UnicodeToString(string srcText)
        {
            //只解码整串都是 \uXXXX 形式的值，其余原样返回
            if (!Regex.IsMatch(srcText, @"^(.u[0-9a-fA-F]{4})+$"))
            {
                return srcText;
            }
            // Any exception during decoding falls back to returning the original text.
            try
            {
                string dst = "";
                string src = srcText;
                // Each group is six characters. Its four hex digits become a high byte and a low
                // byte, stored low byte first for the little-endian Encoding.Unicode. For example,
                // a group ending in 0041 gives bytes {0x41, 0x00}, which decodes to "A".
                int len = srcText.Length / 6;
                for (int i = 0; i <= len - 1; i++)
                {
                    string str = src.Substring(0, 6).Substring(2);
                    src = src.Substring(6);
                    byte[] bytes = new byte[2];
                    bytes[1] = byte.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                    bytes[0] = byte.Parse(str.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                    dst += Encoding.Unicode.GetString(bytes);
                }
                return dst;
            }
            catch (Exception)
            {
                return srcText;
            }
        }
    }


}
