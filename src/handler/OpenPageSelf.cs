/*
 * Keeps popups inside the same browser: the target URL replaces the current page, and no window
 * opens.
 */
using CefSharp;

namespace Sphecidae.Main.handler
{
    /// <summary>
    /// 弹出的页面在本浏览器中打开（toolbox）
    /// </summary>
    public class OpenPageSelf : ILifeSpanHandler
    {
        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            chromiumWebBrowser.Load(targetUrl);
            return true;
        }
    }
}
