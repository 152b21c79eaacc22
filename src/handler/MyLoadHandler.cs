/*
 * Only logs and changes nothing about loading: state changes go out at debug level with the
 * browser's current address, and load errors with the failed URL and the error text.
 */
using CefSharp;
using NLog;

namespace Sphecidae.Main.handler
{
    /// <summary>
    /// 记录加载状态变更和加载错误
    /// </summary>
    public class MyLoadHandler : ILoadHandler
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public void OnLoadingStateChange(IWebBrowser chromiumWebBrowser, LoadingStateChangedEventArgs loadingStateChangedArgs)
        {
            log.Debug("LoadingStateChange; IsLoading={0}, url={1}", loadingStateChangedArgs.IsLoading, chromiumWebBrowser.Address);
        }

        public void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs loadErrorArgs)
        {
            log.Error("LoadError; url={0}, error={1}", loadErrorArgs.FailedUrl, loadErrorArgs.ErrorText);
        }
    }
}
