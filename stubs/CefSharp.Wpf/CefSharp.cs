// Stand-in for the CefSharp browser engine, which no registry here serves and which is not rebuilt:
// only the types and members that src/ uses, written from those callers. Nothing here runs a page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        void Load(string url);
        IBrowser GetBrowser();
        void Back();
        void Forward();
        void Reload();
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
        IFrame FocusedFrame { get; }
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        void StartDownload(string url);
    }

    public interface IFrame
    {
        bool IsMain { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
        void Copy();
        void Paste();
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    /// <summary>A JS function handed to C#; only the engine makes one.</summary>
    public interface IJavascriptCallback
    {
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }

    public class BindingOptions
    {
        public bool CamelCaseJavascriptNames { get; set; }
    }

    /// <summary>Keeps the objects registered for JS by name.</summary>
    public class JavascriptObjectRepository
    {
        public IDictionary<string, object> Objects { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Only stores the object under its name and ignores isAsync and options; registering a
        /// name that is already bound overwrites it here, whereas CefSharp throws.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            Objects[name] = objectToBind;
        }
    }

    public class RequestContextSettings
    {
        public bool PersistSessionCookies { get; set; }
        public bool PersistUserPreferences { get; set; }
        public string CachePath { get; set; }
    }

    public class RequestContext
    {
        public RequestContextSettings Settings { get; }

        /// <summary>
        /// Only keeps the settings object, whereas CefSharp's constructor creates an engine request
        /// context that caches under CachePath.
        /// </summary>
        public RequestContext(RequestContextSettings settings)
        {
            Settings = settings;
        }
    }

    public interface ICookieManager
    {
        Task<bool> SetCookieAsync(string url, Cookie cookie);
    }

    public class Cookie
    {
        public string Domain { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool HttpOnly { get; set; }
        public bool Secure { get; set; }
        public DateTime Creation { get; set; }
        public DateTime LastAccess { get; set; }
        public DateTime? Expires { get; set; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public string Url { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public string Url { get; set; }
    }

    public interface ILifeSpanHandler
    {
        /// <summary>Returns true where the popup is handled and no window is to be opened.</summary>
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, out IWebBrowser newBrowser);
    }

    public interface ILoadHandler
    {
        void OnLoadingStateChange(IWebBrowser chromiumWebBrowser, LoadingStateChangedEventArgs loadingStateChangedArgs);
        void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs loadErrorArgs);
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public string FailedUrl { get; set; }
        public string ErrorText { get; set; }
    }

    public interface IRequestHandler
    {
        void OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request);
    }

    public interface IRequest
    {
        void SetHeaderByName(string name, string value, bool overwrite);
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
        public bool IsCancelled { get; set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback
    {
    }

    public enum CefFileDialogMode
    {
        Open
    }

    public enum CefFileDialogFlags
    {
        None
    }

    public interface IFileDialogCallback
    {
        void Continue(int selectedAcceptFilter, List<string> filePaths);
    }

    public interface IDialogHandler
    {
        bool OnFileDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFileDialogMode mode, CefFileDialogFlags flags, string title, string defaultFilePath, List<string> acceptFilters, int selectedAcceptFilter, IFileDialogCallback callback);
    }

    public enum CefMenuCommand
    {
        NotFound = -1
    }

    public enum CefEventFlags
    {
        None
    }

    public interface IContextMenuParams
    {
    }

    public interface IMenuModel
    {
        int Count { get; }
        string GetLabelAt(int index);
        CefMenuCommand GetCommandIdAt(int index);
    }

    public interface IRunContextMenuCallback
    {
        bool IsDisposed { get; }
        void Cancel();
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }
}
