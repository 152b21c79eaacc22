/*
 * Bridges page JavaScript to the hosting window: calls arrive as JSON strings, which are
 * deserialized into entities and handed to delegates. The constructor fixes the tab and login
 * delegates, while the last three are public fields set afterwards. Any delegate left null turns
 * its call into a no-op.
 */
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using Sphecidae.Core.Entity;
using static Main.script.ScriptDelegateHelper;

namespace Sphecidae.Main.script
{
    /// <summary>
    /// 注册为mainFrame的JS对象
    /// </summary>
    public class ScriptCallbackManager
    {
        private readonly ChromiumWebBrowser browser;
        private readonly NewTabDelegate _NewTab;
        private readonly UpdateLoginUserInfoDelegate _UpdateLoginUserInfo;

        public AddWebAccountHandlerDelegate _AddWebAccountHandler;
        public StartOpenAccountDelegate _StartOpenAccount;
        public NewTabDelegate _NewMainTab;

        public ScriptCallbackManager(ChromiumWebBrowser browser, NewTabDelegate newTab, UpdateLoginUserInfoDelegate updateLoginUserInfo)
        {
            this.browser = browser;
            _NewTab = newTab;
            _UpdateLoginUserInfo = updateLoginUserInfo;
        }

        /// <summary>
        /// 在获得焦点的frame中复制
        /// </summary>
        public void SendCopy()
        {
            // Acts on the focused frame, which is not always the main one.
            browser.GetBrowser().FocusedFrame.Copy();
        }

        /// <summary>
        /// 在获得焦点的frame中粘贴
        /// </summary>
        public void SendPaste()
        {
            browser.GetBrowser().FocusedFrame.Paste();
        }

        public void NewTab(string url)
        {
            // Always opens in the site's own session, whatever session the calling tab uses.
            _NewTab?.Invoke(url, RequestSessionSetting.GarmetiaUserSetting);
        }

        public void NewMainTab(string url)
        {
            _NewMainTab?.Invoke(url, RequestSessionSetting.GarmetiaUserSetting);
        }

        /// <param name="json">UserInfo</param>
        public void UpdateLoginUserInfo(string json)
        {
            // In MainWindow this sets the current account and, on the first login only, opens the
            // distribute task window.
            _UpdateLoginUserInfo?.Invoke(JsonConvert.DeserializeObject<UserInfo>(json));
        }

        /// <param name="json">WebAccountLoginDto</param>
        /// <param name="callback">{code, message}</param>
        public void AddWebAccount(string json, IJavascriptCallback callback)
        {
            // The callback is passed through so that the handler can answer the page.
            _AddWebAccountHandler?.Invoke(JsonConvert.DeserializeObject<WebAccountLoginDto>(json), callback);
        }

        /// <param name="json">WebAccountLoginDto</param>
        public void StartOpenAccount(string json)
        {
            _StartOpenAccount?.Invoke(JsonConvert.DeserializeObject<WebAccountLoginDto>(json));
        }
    }
}
