/*
 * Sends each browser download to the user's Downloads folder, while still letting the user confirm
 * the location in a Save As dialog.
 */
using CefSharp;
using System;
using System.IO;

namespace Main.handler
{
    public class MyDownLoadFileHandler : IDownloadHandler
    {
        /// <summary>
        /// This folder is shared with MenuHandler.SavePage, which writes saved pages here.
        /// </summary>
        public static readonly string DownloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {

            if (!callback.IsDisposed)
            {
                using (callback)
                {
                    // A null suggested name leaves just the folder path, and the using block
                    // disposes the callback once Continue is called.
                    callback.Continue(Path.Combine(DownloadPath, downloadItem.SuggestedFileName ?? string.Empty), showDialog: true);
                }
            }
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            downloadItem.IsCancelled = false;
        }
    }
}
