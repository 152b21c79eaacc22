/*
 * Runs distribution jobs received from Kafka one at a time inside an embedded Chromium browser.
 * The Kafka callback marks each message offset as unfinished in jobStatus and waits on
 * autoResetEvent until the previous job finishes or 180 seconds pass. It then fetches the job and
 * hands a valid one to DistributeJob on the UI thread. DistributeJob builds a
 * DistributeChromiumWebBrowser, restores cookies and navigates, and each main-frame load runs the
 * matching routines' actions in WebBrowser_FrameLoadEnd. A job ends when ReleaseMutex marks its
 * offset finished and signals the event, which lets the next message through and stops the
 * remaining routines and actions.
 */
using CefSharp;
using CefSharp.Wpf;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sphecidae.Core.Entity;
using Sphecidae.Core.Kafka;
using Sphecidae.Core.Service;
using Sphecidae.Main.handler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Threading.Tasks;
using Main.util;
using Main.script;
using Sphecidae.Core.Util;
using Sphecidae.Core.Conf;

namespace Main
{
    /// <summary>
    /// DistributeTaskWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DistributeTaskWindow : Window
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts signaled so the first message proceeds without waiting; each Set lets exactly one
        /// waiting message through, which keeps jobs serialized.
        /// </summary>
        private AutoResetEvent autoResetEvent = new AutoResetEvent(true);

        /// <summary>
        /// Maps a Kafka offset to whether its job has finished: false while queued or running, true
        /// once released, skipped or failed. Entries are never removed.
        /// </summary>
        private Dictionary<long, bool> jobStatus = new Dictionary<long, bool>();

        /// <summary>
        /// Kept as a field so the catch block in the Kafka callback can still report the job it was
        /// handling.
        /// </summary>
        private string jobId;

        /// <summary>
        /// Offset of the message currently being handled; the next message reads it to detect a job
        /// that never released. It starts at 0.
        /// </summary>
        private long offset;

        public DistributeTaskWindow(AccountSetting accountSetting)
        {
            InitializeComponent();
        }

        private void InitializeKafka()
        {
            string[] brokers = Properties.Settings.Default.KafkaBrokers.Split(',');

            string groupId = "group1";
            // Each user listens on its own topic, suffixed with the user id, and only partition 0
            // is subscribed.
            string topic = "garmetia.distribute.webaccount." + GlobalConf.accountSetting.UserInfo.UserId;
            KafkaConsumer handler = new KafkaConsumer(groupId, brokers);
            // With auto commit off, every message is committed explicitly, either on an early exit
            // or at the end of the callback.
            handler.EnableAutoCommit = false;

            handler.ListenAsync(new KafkaSubscriber[] { 
                new KafkaSubscriber() { 
                    Topic = topic, 
                    Partition = 0,
                } 
            }, result =>
            {
                try
                {
                    // Marked unfinished before waiting, so that the following message can tell
                    // whether this one was released.
                    jobStatus[result.Offset] = false;

                    log.Debug("等待处理消息, Offset={0}, Key={1}, lastOffset={2}, Message={3}", result.Offset, result.Key, offset, result.Message);
                    // Waits up to 180000 ms, which is 180 seconds. The return value is ignored, so
                    // a job that never releases holds the queue for at most that long.
                    autoResetEvent.WaitOne(180000);

                    log.Debug("开始处理消息, Offset={0}, Key={1}, lastOffset={2}, lastOffsetStatus={3}", result.Offset, result.Key, offset, jobStatus.ContainsKey(offset) ? jobStatus[offset] : true);

                    // Example: offset 5 arrives while offset 4 still runs. After the wait lapses,
                    // offset is still 4 and jobStatus[4] is false, so the timeout state is
                    // submitted through the manager of job 4. For the very first message,
                    // scriptCallbackManager is still null, so nothing is submitted.
                    if (jobStatus.ContainsKey(offset) && !jobStatus[offset] && scriptCallbackManager != null)
                    {
                        scriptCallbackManager.SubmitJobInfo(JsonConvert.SerializeObject(new { state = "91", message = "处理超时" }));
                    }
                    offset = result.Offset;

                    // The message body must be JSON carrying a jobId.
                    JObject message = JsonConvert.DeserializeObject<JObject>(result.Message);
                    jobId = (string)message["jobId"];

                    BaseResponse<JObject> response = ContentDistributeService.GetDistributeJob(jobId, GlobalConf.accountSetting.Token);
                    if (response.Code != 200)
                    {
                        log.Error("获取job信息失败!Offset={0}, jobId={1}, code={2}, message={3}", result.Offset, jobId, response.Code, response.Message);
                        // Each early exit commits, marks its offset finished and signals the event
                        // itself, because returning skips the commit at the end of the callback.
                        result.Commit();
                        jobStatus[result.Offset] = true;
                        autoResetEvent.Set();
                        return;
                    }
                    JObject jobInfo = response.Data;
                    // Stored so FrameLoadEnd can find this job's entry in jobStatus.
                    jobInfo["offset"] = offset;
                    int state = (int)jobInfo["state"];
                    int isCancel = (int)jobInfo["isCancel"];
                    // Jobs in state 90 or 91, or with isCancel equal to 1, are committed and
                    // skipped without opening a browser.
                    if (state == 90 || state == 91 || isCancel == 1)
                    {
                        log.Info("job已处理或已取消，忽略处理，Offset={0}, jobId={1}, state={2}, isCancel={3}", result.Offset, jobId, state, isCancel);
                        result.Commit();
                        jobStatus[result.Offset] = true;
                        autoResetEvent.Set();
                        return;
                    }

                    string webAccountId = (string)jobInfo["webAccountId"];
                    string cookieData = (string)jobInfo["stoken"];
                    string jobSetting = (string)jobInfo["setting"];
                    string jobRoutines = (string)jobInfo["routines"];
                    // A job needs a cookie string, a setting and routines to run; without any of
                    // them it is committed and skipped.
                    if (string.IsNullOrEmpty(cookieData) || string.IsNullOrEmpty(jobSetting) || string.IsNullOrEmpty(jobRoutines))
                    {
                        log.Error("没有凭据或脚本，忽略处理！Offset={0}, jobId={1},", result.Offset, jobId);
                        result.Commit();
                        jobStatus[result.Offset] = true;
                        autoResetEvent.Set();
                        return;
                    }

                    // Browser controls must be created on the UI thread. The event is not set
                    // here, so the next message keeps waiting until ReleaseMutex is called for
                    // this offset or the 180-second wait lapses.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DistributeJob(jobId, webAccountId, cookieData, jobInfo);

                        log.Debug("task finished1, Offset={0}, Key={1}", result.Offset, result.Key);
                    }));

                    log.Debug("task finished2, Offset={0}, Key={1}", result.Offset, result.Key);

                }
                catch (Exception e)
                {
                    try
                    {
                        // Any failure in the callback marks the job 91 on the server. It then
                        // releases the queue and falls through to the commit below.
                        ContentDistributeService.SaveDistributeJob(jobId, "91", e.Message, new JObject(), GlobalConf.accountSetting.Token);
                    }
                    catch (Exception e1)
                    {
                        log.Error(e1, "更新job状态失败！job=" + jobId);
                    }
                    jobStatus[result.Offset] = true;
                    autoResetEvent.Set();
                    log.Error(e, "处理kafka message 异常");
                }
                // Reached only by the dispatched path and the catch path. A dispatched job is
                // committed as soon as it is handed off, before it has finished.
                log.Debug("commit message, Offset={0}, Key={1}", result.Offset, result.Key);
                result.Commit();
            }).Wait();
        }

        /// <summary>
        /// Finishes the job at the given offset and lets one waiting message proceed. It is handed
        /// to DistributeScriptCallbackManager as a callback, and DistributeJob also calls it when
        /// no start URL is set. The parameter hides the offset field.
        /// </summary>
        public void ReleaseMutex(long offset)
        {
            log.Debug("处理结束, offset={0}", offset);
            jobStatus[offset] = true;
            autoResetEvent.Set();
        }

        /// <summary>
        /// Runs on the UI thread. It creates a browser for one job, binds the callback manager and
        /// starts navigation to the setting's initUrl. The page work itself happens later, in
        /// WebBrowser_FrameLoadEnd.
        /// </summary>
        private void DistributeJob(string jobId, string webAccountId, string cookieData, JObject jobInfo)
        {
            string jobSetting = (string)jobInfo["setting"];
            string jobRoutines = (string)jobInfo["routines"];
            string script = (string)jobInfo["script"];

            JObject setting = JsonConvert.DeserializeObject<JObject>(jobSetting);
            string url = (string)setting["initUrl"];
            // Without initUrl there is nothing to load, so the job is saved as 91 and released at
            // once.
            if (string.IsNullOrEmpty(url))
            {
                log.Error("url 未设置， url={0}", url);

                BaseResponse<JObject> response = ContentDistributeService.SaveDistributeJob(jobId, "91", "设置错误！", new JObject(), GlobalConf.accountSetting.Token);
                if (response.Code != 200)
                {
                    log.Error("更新job状态失败, message={0}", response.Message);
                }
                ReleaseMutex(offset);
                return;
            }

            // The setting is parsed again here, so the browser gets its own JObject. parseScript
            // yields an empty dictionary when no script text is present.
            DistributeChromiumWebBrowser distributeWebBrowser = new DistributeChromiumWebBrowser()
            {
                JobSetting = JsonConvert.DeserializeObject<JObject>(jobSetting),
                JobRoutines = JsonConvert.DeserializeObject<JArray>(jobRoutines),
                JobId = jobId,
                JobInfo = jobInfo,
                JobScript = parseScript(script),
            };
            // Stored in the shared webBrowser field, which FrameLoadEnd, the test button and F12
            // all use; each job replaces the previous browser.
            this.webBrowser = distributeWebBrowser;

            // Session cookies and preferences are not persisted. The cache path is keyed by user
            // id and web account id, so each account gets its own browser store.
            RequestContextSettings settings = new RequestContextSettings();
            settings.PersistSessionCookies = false;
            settings.PersistUserPreferences = false;
            settings.CachePath = GarmetiaUtil.cachePath(GlobalConf.accountSetting.UserInfo.UserId, webAccountId);
            webBrowser.RequestContext = new RequestContext(settings);
            webBrowser.LoadHandler = new MyLoadHandler();

            webBrowser.IsBrowserInitializedChanged += (sender, args) =>
            {
                // Cookies are restored only after the browser reports itself initialized, because
                // the cookie manager is taken from the browser.
                if (webBrowser.IsBrowserInitialized && !string.IsNullOrEmpty(cookieData))
                {
                    log.Debug("distributeJob 恢复 cookie");
                    ResumeCookie(webBrowser.GetCookieManager(), url, cookieData);
                }
            };

            BindingOptions bindingOptions = new BindingOptions() { CamelCaseJavascriptNames = false };
            // Each job gets a new manager, which the Kafka callback later uses for timeout
            // reports. The manager is exposed to page scripts as mainFrame with its names left
            // unchanged.
            scriptCallbackManager = new DistributeScriptCallbackManager(webBrowser, ReleaseMutex, jobInfo, GlobalConf.accountSetting);
            webBrowser.JavascriptObjectRepository.Register("mainFrame", scriptCallbackManager, true, bindingOptions);
            webBrowser.FrameLoadStart += WebBrowser_FrameLoadStart;
            webBrowser.FrameLoadEnd += WebBrowser_FrameLoadEnd;

            // Setting Address last means navigation starts only after the handlers and bindings
            // above are in place.
            mainPanel.Children.Clear();
            mainPanel.Children.Add(webBrowser);
            webBrowser.Address = url;
        }

        private DistributeScriptCallbackManager scriptCallbackManager;

        /**
         * attention: this method was called by async thread.
         */
        private async void WebBrowser_FrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
        }

        /**
         * attention: this method was called by async thread.
         */
        private async void WebBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Runs through each routine whose eventName is FrameLoadEnd and whose url pattern
            // matches the loaded URL, executing its actions in order. It blocks its thread on
            // script results, sleeps and wait handles.
            log.Debug("distributeJob FrameLoadEnd； IsMain={0}, url={1}", e.Frame.IsMain, e.Url);

            // Only main-frame loads trigger routines; subframe loads are ignored.
            if (!e.Frame.IsMain)
            {
                return;
            }

            string url = e.Url;
            // Awaited only so the page source is readable before actions run; the source itself is
            // discarded.
            await this.webBrowser.GetSourceAsync();

            DistributeChromiumWebBrowser webBrowser = (DistributeChromiumWebBrowser)this.webBrowser;
            long jobOffset = (long)webBrowser.JobInfo["offset"];

            foreach (JToken routine in webBrowser.JobRoutines)
            {
                // Checked before each routine and each action, so a job already released through
                // ReleaseMutex stops issuing scripts.
                if (jobStatus[jobOffset])
                {
                    log.Debug("job[{0}]已结束，不继续执行后续routine！offset={1}, status={2}", webBrowser.JobId, jobOffset, jobStatus[jobOffset]);
                    break;
                }
                string testUrl = (string)routine["url"];
                string eventName = (string)routine["eventName"];
                JArray actions = (JArray)routine["actions"];

                if (!string.Equals(eventName, "FrameLoadEnd") || actions == null || actions.Count == 0)
                {

                    log.Debug("continue，eventName={0}, actions.count={1}", eventName, actions == null ? 0 : actions.Count);
                    continue;
                }

                // testUrl is a regular expression that may match anywhere in the loaded URL.
                if (!Regex.IsMatch(url, testUrl))
                {
                    //没有匹配的url， 忽略处理
                    log.Debug("url 不匹配，FrameLoadEnd忽略处理，url={0}, test={1}", url, testUrl);
                    continue;
                }
                log.Debug("FrameLoadEnd，url 进入匹配处理，url={0}, test={1}， 准备执行actions", url, testUrl);

                // Two slots hold the newest and the previous exec event, with their timeouts in
                // seconds. Example: an exec with timeout 10 gives slots [e1, null] and timeouts
                // [10, 0], so the next action waits on e1 for up to 10 s. A second exec with
                // timeout 20 gives [e2, e1] and [20, 10], so later actions wait on both for up to
                // 20 s.
                ManualResetEvent[] manualResetEvents = new ManualResetEvent[2];
                int[] timeouts = new int[2];
                foreach (JToken action in actions)
                {
                    if (jobStatus[jobOffset]) {
                        log.Debug("job[{0}]已结束，不继续执行后续action！offset={1}, status={2}", webBrowser.JobId, jobOffset, jobStatus[jobOffset]);
                        break;
                    }
                    // Events are never cleared after waiting, so every later action in this
                    // routine waits on them again. A signaled event returns at once; an unsignaled
                    // one costs the full timeout again.
                    if (manualResetEvents[1] != null)
                    {
                        //两个 event
                        int waitTimeSeconds = timeouts[0] > timeouts[1] ? timeouts[0] : timeouts[1];
                        log.Debug("wait all start [0] [1], max wait {0}s", waitTimeSeconds);
                        // The timeout is converted to milliseconds. The result is ignored, so the
                        // action runs whether or not the events were signaled.
                        WaitHandle.WaitAll(manualResetEvents, waitTimeSeconds * 1000);
                        log.Debug("wait all end [0] [1]");
                    }
                    else if (manualResetEvents[0] != null)
                    {
                        log.Debug("wait all start [0], max wait {0}s", timeouts[0]);
                        WaitHandle.WaitAll(new ManualResetEvent[] { manualResetEvents[0] }, timeouts[0] * 1000);
                        log.Debug("wait all end [0]");
                    }

                    string actionType = (string)action["type"];
                    if (string.IsNullOrEmpty(actionType))
                    {
                        log.Error("continue, 执行action, type={0}", actionType);
                        continue;
                    }

                    if (string.Equals(actionType, "exec"))
                    {
                        string scriptId = (string)action["script"];
                        // An exec action names a script by its key in JobScript; unknown names are
                        // logged and skipped.
                        if (!webBrowser.JobScript.ContainsKey(scriptId))
                        {
                            log.Error("continue, 执行action, scriptId 不存在={0}", scriptId);
                            continue;
                        }

                        // Only an exec with a timeout pushes a new event, shifting the older event
                        // and its timeout into slot 1.
                        if (action["timeout"] != null)
                        {
                            int timeout = (int)action["timeout"];
                            timeouts[1] = timeouts[0];
                            timeouts[0] = timeout;
                            ManualResetEvent manualResetEvent = new ManualResetEvent(false);
                            manualResetEvents[1] = manualResetEvents[0];
                            manualResetEvents[0] = manualResetEvent;

                            // The browser holds the newest event as ActionContinueEvent, and the
                            // actions that follow this one wait for it.
                            webBrowser.ActionContinueEvent = manualResetEvent;
                        }

                        string script = webBrowser.JobScript[scriptId];
                        log.Debug("执行脚本 [{0}] \n {1}", scriptId, script);
                        Task<JavascriptResponse> task = this.webBrowser.GetBrowser().MainFrame.EvaluateScriptAsync(script);
                        // Blocks this thread until the script task completes.
                        Task.WaitAny(task);
                        // A faulted or cancelled task becomes an unsuccessful response carrying
                        // its base exception message.
                        JavascriptResponse response = task.Status == TaskStatus.RanToCompletion ? task.Result : new JavascriptResponse() { Success = false, Message = task.Exception?.GetBaseException().Message };
                        // Each executed script adds a log entry to the job info. The entry is
                        // marked danger on failure and info otherwise.
                        scriptCallbackManager.UpdateJobInfo(JsonConvert.SerializeObject(new { log = new[] { new { type = (task.IsFaulted || !response.Success) ? "danger" : "info", message = string.Format("execute script {0} , Success={1}, Result={2}", scriptId, response.Success, response.Message), time = DateTime.Now.ToShortTimeString() } } }));
                        log.Debug("action {0} task IsCompleted={1}, IsFaulted={2}, IsCanceled={3}, Status={4}, Result.Message={5}, Result.Success={6}  ", scriptId, task.IsCompleted, task.IsFaulted, task.IsCanceled, task.Status, response.Message, response.Success);

                    }
                    else if (string.Equals(actionType, "wait"))
                    {
                        int waitTimeSeconds = (int)action["time"];
                        // A wait action sleeps for its time in seconds.
                        Thread.Sleep(1000 * waitTimeSeconds);
                    }
                    else
                    {
                        log.Error("执行action, 未识别的类型，type={0}", actionType);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the stored cookies into the browser before the page uses them. cookieData must be
        /// a JSON array of objects, and each must carry Domain, Path, Name and Value, or ToString
        /// throws on the missing field.
        /// </summary>
        private void ResumeCookie(ICookieManager cookieManager, string url, string cookieData)
        {
            foreach (JToken jCookie in JArray.Parse(cookieData))
            {
                //key=value; domain=.baidu.com; expires=Fri, 10 Mar 2028 23:14:44 GMT; path=/; secure
                Cookie cookie = new Cookie()
                {
                    Domain = jCookie["Domain"].ToString(),
                    Path = jCookie["Path"].ToString(),
                    Name = jCookie["Name"].ToString(),
                    Value = jCookie["Value"].ToString(),
                    HttpOnly = jCookie["HttpOnly"] != null && "true".Equals(jCookie["HttpOnly"].ToString()),
                    Secure = jCookie["Secure"] != null && "true".Equals(jCookie["Secure"].ToString()),
                };
                // Creation, LastAccess and Expires are optional; empty or blank values leave the
                // cookie's default date.
                if (jCookie["Creation"] != null && !string.IsNullOrWhiteSpace(jCookie["Creation"].ToString()))
                {
                    cookie.Creation = DateTime.Parse(jCookie["Creation"].ToString());
                }
                if (jCookie["LastAccess"] != null && !string.IsNullOrWhiteSpace(jCookie["LastAccess"].ToString()))
                {
                    cookie.LastAccess = DateTime.Parse(jCookie["LastAccess"].ToString());
                }
                if (jCookie["Expires"] != null && !string.IsNullOrWhiteSpace(jCookie["Expires"].ToString()))
                {
                    cookie.Expires = DateTime.Parse(jCookie["Expires"].ToString());
                }
                // Every cookie is set against the job's start URL, and the loop blocks on each
                // write before setting the next.
                cookieManager.SetCookieAsync(url, cookie).Wait();
            }
        }

        /// <summary>
        /// Turns a JSON array of {name, script} objects into a name-to-code lookup. Null or empty
        /// text gives an empty dictionary.
        /// </summary>
        private IDictionary<string, string> parseScript(string scriptText)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(scriptText))
            {
                return result;
            }
            try
            {
                JArray scriptObject = JsonConvert.DeserializeObject<JArray>(scriptText);
                foreach (JToken script in scriptObject)
                {
                    string name = (string)script["name"];
                    string code = (string)script["script"];
                    // Entries without a name are dropped, and a repeated name keeps the last code.
                    if (!string.IsNullOrEmpty(name))
                    {
                        result[name] = code;
                    }
                }
            }
            catch (Exception ex)
            {
                // On malformed JSON the error is logged and the entries read so far are returned.
                log.Error(ex);
            }
            return result;
        }

        private void DistributeTaskWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Kafka listening starts only once the window has loaded.
            InitializeKafka();
        }

        private void ButtonTest_OnClick(object sender, RoutedEventArgs e)
        {
            // Runs the text box script in the current job's main frame and blocks until it
            // finishes, then shows the success flag, message and result.
            Task<JavascriptResponse> task = this.webBrowser.GetBrowser().MainFrame.EvaluateScriptAsync(TextTestScript.Text);
            Task.WaitAny(task);
            JavascriptResponse response = task.Status == TaskStatus.RanToCompletion ? task.Result : new JavascriptResponse() { Success = false, Message = task.Exception?.GetBaseException().Message };

            log.Debug("action task IsCompleted={0}, IsFaulted={1}, IsCanceled={2}, Status={3}, Result.Message={4}, Result.Success={5}  ", task.IsCompleted, task.IsFaulted, task.IsCanceled, task.Status, response.Message, response.Success);
            TextTestResult.Text = string.Format("脚本调用结束，success：{0}, message={1}, result={2}", response.Success, response.Message, response.Result);
        }

        private void DistributeTaskWindow_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                // F12 opens DevTools for the current job's browser.
                this.webBrowser.ShowDevTools();
            }
        }

        private void ButtonShowJobInfo_OnClick(object sender, RoutedEventArgs e)
        {
            // Appends the current manager's jobScriptInfo as JSON; with no job started yet, it
            // appends "null".
            this.TextTestResult.Text += "\n" + JsonConvert.SerializeObject(scriptCallbackManager?.jobScriptInfo);
        }



    }
}
