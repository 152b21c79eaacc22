/*
 * Turns popups into tabs: the target URL goes to newTab together with this browser's own session
 * setting object, so the new tab uses the same cache folder, cookies and user agent.
 */
using CefSharp;
using Sphecidae.Core.Entity;
using static Main.script.ScriptDelegateHelper;

namespace Sphecidae.Main.handler
{
    /// <summary>
    /// 弹出的页面不开新窗口，交给newTab在新Tab中打开
    /// </summary>
    public class NewTabPageHandler : ILifeSpanHandler
    {
        private readonly NewTabDelegate newTab;
        private readonly RequestSessionSetting setting;

        public NewTabPageHandler(NewTabDelegate newTab, RequestSessionSetting setting)
        {
            this.newTab = newTab;
            this.setting = setting;
        }

        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            newTab?.Invoke(targetUrl, setting);
            // Returning true cancels the popup window; with no newTab set, the popup is simply
            // dropped.
            return true;
        }
    }
}
