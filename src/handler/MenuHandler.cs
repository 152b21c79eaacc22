/*
 * Replaces the Chromium context menu with a WPF ContextMenu whose entries drive navigation,
 * clipboard, page saving, image downloading and toolbox toggling. CEF calls OnBeforeContextMenu
 * first, which records the browser the command methods act on. RunContextMenu then builds and
 * opens the menu on the control's dispatcher, and OnContextMenuDismissed detaches it. The
 * clipboard entries run script that binds a page object named mainFrame, and the toolbox entries
 * call into tabWindow.
 */
using CefSharp;
using CefSharp.Wpf;
using Main.View;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Main.handler
{
    public class MenuHandler : IContextMenuHandler
    {
        /// <summary>
        /// Holds the last browser that raised a menu event. The command methods read it, so
        /// OnBeforeContextMenu must have set it before an entry is clicked.
        /// </summary>
        private IWebBrowser browser;
        public Window mainWindow { get; set; }
        public UcBrowserWindow tabWindow { get; set; }

        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
           this.browser = browserControl;
        }

        bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser browserControl,
            IBrowser browser,
            IFrame frame,
            IContextMenuParams parameters,
            CefMenuCommand commandId,
            CefEventFlags eventFlags)
        {
            // Returning true marks any native menu command as handled, so CEF's default action for
            // it is skipped.
            return true;
        }

        void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser browserControl,
            IBrowser browser, IFrame frame)
        {
            this.browser = browserControl;
            // CEF raises this event off the WPF thread, so the menu is cleared through the
            // control's dispatcher. The cast assumes the WPF ChromiumWebBrowser.
            var wpfControl = (ChromiumWebBrowser)browserControl;
            wpfControl.Dispatcher.Invoke(() =>
            {
                wpfControl.ContextMenu = null;
            });
        }

        bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            var wpfControl = (ChromiumWebBrowser)browserControl;
            wpfControl.Dispatcher.Invoke(() =>
            {

                // Setting IsOpen in the initializer opens the menu as soon as it is created,
                // before its items are added.
                var menu = new ContextMenu
                {
                    IsOpen = true
                };

                // The handler is declared as null first so the lambda can refer to itself and
                // unsubscribe. On close it cancels the CEF callback unless that is already
                // disposed, which ends CEF's wait for the custom menu.
                RoutedEventHandler handler = null;
                handler = (s, e) =>
                {
                    menu.Closed -= handler;

                    if (!callback.IsDisposed)
                    {
                        callback.Cancel();
                    }
                };
                menu.Closed += handler;

                // Back and Forward are enabled from the history state at the moment the menu
                // opens.
                menu.Items.Add(new MenuItem() { Header = "返回", Command = new CustomCommand(Back), IsEnabled = wpfControl.CanGoBack });
                menu.Items.Add(new MenuItem() { Header = "前进", Command = new CustomCommand(Forward), IsEnabled = wpfControl.CanGoForward });
                menu.Items.Add(new MenuItem() { Header = "刷新", Command = new CustomCommand(Reload)});
                menu.Items.Add(new MenuItem() { Header = "复制", Command = new CustomCommand(Copy) });
                menu.Items.Add(new MenuItem() { Header = "粘贴", Command = new CustomCommand(Paste) });
                menu.Items.Add(new MenuItem() { Header = "下载", Command = new CustomCommand(DownloadImages) });
                menu.Items.Add(new MenuItem() { Header = "收藏内容", Command = new CustomCommand(SavePage) });

                // Only one toggle entry is added, chosen by the splitter's current visibility; if
                // it is Hidden, or there is no tabWindow (UcMainWindow), neither entry appears.
                if(tabWindow?.toolboxSplitter.Visibility == Visibility.Collapsed)
                {
                    menu.Items.Add(new MenuItem() { Header = "打开工具栏(F4)", Command = new CustomCommand(OpenToolbox)});
                } else if (tabWindow?.toolboxSplitter.Visibility == Visibility.Visible)
                {
                    menu.Items.Add(new MenuItem() { Header = "关闭工具栏(F4)", Command = new CustomCommand(CloseToolbox)});
                }
                

                wpfControl.ContextMenu = menu;
            });
            // Returning true tells CEF the app shows its own menu, so the native one is not
            // displayed.
            return true;
        }
        private void Copy()
        {
            string script = @"
(function () {
    CefSharp.BindObjectAsync('mainFrame').then(function(){
        mainFrame.SendCopy();
    });
})();
";
            // Wait blocks until the script has run. The function returns right after starting the
            // bind, so SendCopy may run later.
            browser.GetBrowser().MainFrame.EvaluateScriptAsync(script).Wait();
        }
        private void Paste()
        {
            string script = @"
(function () {
    CefSharp.BindObjectAsync('mainFrame').then(function(){
        mainFrame.SendPaste();
    });
})();
";
            browser.GetBrowser().MainFrame.EvaluateScriptAsync(script).Wait();
        }
        private void SavePage()
        {
            var wpfControl = (ChromiumWebBrowser)browser;
            // Characters not allowed in file names act as split points and are replaced by
            // underscores. For example, the title "a/b" becomes "a_b", and an empty title gives
            // the file name ".html".
            string name = string.Join("_", wpfControl.Title.Split(Path.GetInvalidFileNameChars()));
            // Writes the page source into the shared download folder, replacing any file with the
            // same name. Result blocks until the source has been fetched.
            File.WriteAllText(Path.Combine(MyDownLoadFileHandler.DownloadPath, name + ".html"), wpfControl.GetSourceAsync().Result);
        }
        private void CollectUrl() { }
        private void CollectWebsite() { }
        private void Reload()
        {
            // Reload, Forward and Back check for a null browser, so they do nothing before a menu
            // event has recorded one.
            if (browser != null)
            {
                browser.Reload();
            }
        }
        private void Forward()
        {
            if (browser != null && browser.CanGoForward)
            {
                browser.Forward();
            }
        }
        private void Back()
        {
            if (browser != null && browser.CanGoBack)
            {
                browser.Back();
            }
        }
        private void DownloadImages()
        {
            string script = "Array.prototype.map.call(document.images, function (img) { return img.src; });";
            // The script yields one src string per image on the page, and Result blocks until the
            // evaluation completes.
            JavascriptResponse response = browser.GetBrowser().MainFrame.EvaluateScriptAsync(script).Result;
            if (response.Success)
            {
                // Each URL starts a normal browser download, so it passes through the browser's
                // download handler. If the script does not succeed, nothing is downloaded.
                foreach (object src in (IEnumerable<object>)response.Result)
                {
                    browser.GetBrowser().GetHost().StartDownload((string)src);
                }
            }
        }
        private void DownloadVideos() { }
        private void OpenToolbox() { 
            // Calls SwitchToolbox, which the menu offers only while the splitter is collapsed.
            tabWindow.SwitchToolbox();
        }
        private void CloseToolbox()
        {
            tabWindow.CloseToolbox();
        }
        private void MinWindow()
        {
            // The window state is changed through the window's dispatcher, so this method can be
            // called from any thread.
            mainWindow.Dispatcher.Invoke(() =>
            {
                mainWindow.WindowState = WindowState.Minimized;
            });
        }
        static IEnumerable<Tuple<string, CefMenuCommand>> GetMenuItems(IMenuModel model)
        {
            var items = new List<Tuple<string, CefMenuCommand>>();
            // Pairs each label with its command id in the model's order. An empty model yields an
            // empty list.
            for (int i = 0; i < model.Count; i++)
            {
                var header = model.GetLabelAt(i);
                var commandId = model.GetCommandIdAt(i);
                items.Add(new Tuple<string, CefMenuCommand>(header, commandId));
            }

            return items;
        }
    }
}
