// Stand-in for CefSharp.Wpf's browser control: a WPF Control that keeps what it is given (address,
// handlers, request context, JS objects, cookies) but has no browser engine behind it. It never
// initializes, raises no page events, and answers every script unsuccessfully.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser, IDisposable
    {
        private const string NoEngine = "no browser engine is present";

        private readonly Page page = new Page();

        public string Address { get; set; }
        public string Title { get; }
        public bool IsBrowserInitialized => false;
        public bool IsDisposed { get; private set; }
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public IWebBrowser WebBrowser => this;
        public RequestContext RequestContext { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public ILoadHandler LoadHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IDialogHandler DialogHandler { get; set; }

#pragma warning disable CS0067 // no engine loads a page, so none of these is raised
        public event DependencyPropertyChangedEventHandler TitleChanged;
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
#pragma warning restore CS0067

        public void Load(string url) => Address = url;
        public IBrowser GetBrowser() => page;
        public ICookieManager GetCookieManager() => page;
        /// <summary>
        /// Gives an empty string in this stub, where CefSharp returns the main frame's HTML.
        /// </summary>
        public Task<string> GetSourceAsync() => Task.FromResult(string.Empty);
        public void Back() { }
        public void Forward() { }
        public void Reload() { }
        public void ShowDevTools() { }
        public void Dispose() => IsDisposed = true;

        /// <summary>The empty page: its frame, host and kept cookies.</summary>
        private class Page : IBrowser, IFrame, IBrowserHost, ICookieManager
        {
            public List<Cookie> Cookies { get; } = new List<Cookie>();
            public IFrame MainFrame => this;
            public IFrame FocusedFrame => this;
            public bool IsMain => true;
            public IBrowserHost GetHost() => this;
            public void StartDownload(string url) { }
            public void Copy() { }
            public void Paste() { }

            public Task<JavascriptResponse> EvaluateScriptAsync(string script)
            {
                return Task.FromResult(new JavascriptResponse { Success = false, Message = NoEngine });
            }

            /// <summary>
            /// This stub accepts any URL, appends even a same-named cookie again and always reports
            /// true, unlike CefSharp, which returns false for an invalid URL and replaces a cookie
            /// with the same name, domain and path.
            /// </summary>
            public Task<bool> SetCookieAsync(string url, Cookie cookie)
            {
                Cookies.Add(cookie);
                return Task.FromResult(true);
            }
        }
    }
}
