/*
 * Runs before each resource request and stamps headers from the tab's session setting.
 */
using CefSharp;
using Sphecidae.Core.Entity;
using System;

namespace Sphecidae.Main.handler
{
    /// <summary>
    /// 每个请求设置会话的User-Agent和新的RequestId
    /// </summary>
    public class MyMainRequestHandler : IRequestHandler
    {
        private readonly RequestSessionSetting setting;

        public MyMainRequestHandler(RequestSessionSetting setting)
        {
            this.setting = setting;
        }

        public void OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            // Without a user agent, as in the site's own session, the browser default is kept.
            if (!string.IsNullOrEmpty(setting.UserAgent))
            {
                request.SetHeaderByName("User-Agent", setting.UserAgent, true);
            }
            // A new 32-hex-digit id without hyphens for every request, replacing any existing
            // header.
            request.SetHeaderByName("RequestId", Guid.NewGuid().ToString("N"), true);
        }
    }
}
