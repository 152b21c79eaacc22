/*
 * Supplies a smaller WPF context menu for a browser, offering only navigation, reload, copy and
 * paste. It follows the same sequence as MenuHandler: OnBeforeContextMenu records the browser the
 * commands act on, RunContextMenu builds and opens the menu on the control's dispatcher, and
 * OnContextMenuDismissed detaches it. The toolbox and window members call into tabWindow and
 * mainWindow, so those must be set before they are used.
 */
using CefSharp;
using CefSharp.Wpf;
using Main.View;
using NLog;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Main.handler
{
    public class ToolboxMenuHandler : IContextMenuHandler
    {
        /// <summary>
        /// Set by OnBeforeContextMenu and OnContextMenuDismissed. Copy and Paste read it without a
        /// null check.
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
            // Returning true marks native commands as handled, so CEF does nothing further with
            // them.
            return true;
        }

        void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser browserControl,
            IBrowser browser, IFrame frame)
        {
            this.browser = browserControl;
            var wpfControl = (ChromiumWebBrowser)browserControl;
            // Dispatcher.Invoke moves the reset onto the WPF thread, because CEF raises this event
            // on its own thread.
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

                var menu = new ContextMenu
                {
                    IsOpen = true
                };

                RoutedEventHandler handler = null;
                // This handler removes itself when the menu closes. It then cancels the CEF
                // callback unless that is already disposed, so CEF stops waiting on the custom
                // menu.
                handler = (s, e) =>
                {
                    menu.Closed -= handler;

                    if (!callback.IsDisposed)
                    {
                        callback.Cancel();
                    }
                };
                menu.Closed += handler;

                // Only five entries are added. Back and Forward are enabled from the history state
                // at the moment the menu opens.
                menu.Items.Add(new MenuItem() { Header = "返回", Command = new CustomCommand(Back), IsEnabled = wpfControl.CanGoBack });
                menu.Items.Add(new MenuItem() { Header = "前进", Command = new CustomCommand(Forward), IsEnabled = wpfControl.CanGoForward });
                menu.Items.Add(new MenuItem() { Header = "刷新", Command = new CustomCommand(Reload)});
                menu.Items.Add(new MenuItem() { Header = "复制", Command = new CustomCommand(Copy) });
                menu.Items.Add(new MenuItem() { Header = "粘贴", Command = new CustomCommand(Paste) });

                wpfControl.ContextMenu = menu;
            });
            // Returning true suppresses CEF's native menu in favour of the WPF one.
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
            // The injected script binds the object named mainFrame and then calls SendCopy. Wait
            // covers only running the script, not the later bind.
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
        private void SavePage() { }
        private void CollectUrl() { }
        private void CollectWebsite() { }
        private void Reload()
        {
            // The navigation helpers do nothing while no browser has been recorded, and Forward
            // and Back also check the history.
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
        private void DownloadImages() { }
        private void DownloadVideos() { }
        private void OpenToolbox() { 
            // Hands the toolbox toggle to tabWindow.
            tabWindow.SwitchToolbox();
        }
        private void CloseToolbox()
        {
            tabWindow.CloseToolbox();
        }
        private void MinWindow()
        {
            // The window is minimized through its own dispatcher, so this method can be called
            // from any thread.
            mainWindow.Dispatcher.Invoke(() =>
            {
                mainWindow.WindowState = WindowState.Minimized;
            });
        }
        static IEnumerable<Tuple<string, CefMenuCommand>> GetMenuItems(IMenuModel model)
        {
            var items = new List<Tuple<string, CefMenuCommand>>();
            // Builds label and command id pairs in model order, one per item.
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
