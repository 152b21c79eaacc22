/*
 * A ChromiumWebBrowser that also carries one job's data, so code given only the browser, such as
 * DistributeScriptCallbackManager, can reach it. All members are plain auto-properties that start
 * out null.
 */
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading;

namespace Main.util
{
    /// <summary>
    /// 执行分发任务的浏览器：job的设置、routines、脚本
    /// </summary>
    public class DistributeChromiumWebBrowser : ChromiumWebBrowser
    {
        public JObject JobSetting { get; set; }
        public JArray JobRoutines { get; set; }
        public string JobId { get; set; }
        public JObject JobInfo { get; set; }
        public IDictionary<string, string> JobScript { get; set; }

        /// <summary>
        /// 当前action等待的事件，脚本调用ActionContinue时set
        /// </summary>
        public ManualResetEvent ActionContinueEvent { get; set; }
    }
}
