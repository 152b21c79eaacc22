/*
 * Answers every CEF file-chooser request without showing a dialog, by handing back a fixed list of
 * file paths given at construction.
 */
using CefSharp;
using System.Collections.Generic;

namespace Main.handler
{
    public class DistributeFileDialogHandler : IDialogHandler
    {
        private List<string> filePathList;
        public DistributeFileDialogHandler(List<string> filePathList)
        {
            this.filePathList = filePathList;
        }
        public bool OnFileDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFileDialogMode mode, CefFileDialogFlags flags, string title, string defaultFilePath, List<string> acceptFilters, int selectedAcceptFilter, IFileDialogCallback callback)
        {
            // Returning true after Continue tells CEF the request is handled, so the native dialog
            // is skipped. The list is held by reference, so whatever its owner has put in it by
            // then is what gets sent.
            callback.Continue(selectedAcceptFilter, filePathList);
            return true;
        }
    }
}
