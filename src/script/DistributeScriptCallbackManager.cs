/*
 * Serves the page script of one distribute job. The script reports results piecemeal through
 * UpdateJobInfo, which gathers them in jobScriptInfo, and ends with SubmitJobInfo, which saves
 * them to the service and releases the mutex for the job's offset. ActionContinue wakes an action
 * that is waiting on the browser.
 */
using CefSharp.Wpf;
using Main.handler;
using Main.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Sphecidae.Core.Entity;
using Sphecidae.Core.Service;
using System.Collections.Generic;
using static Main.script.ScriptDelegateHelper;

namespace Main.script
{
    /// <summary>
    /// 分发任务浏览器中注册为mainFrame的JS对象
    /// </summary>
    public class DistributeScriptCallbackManager
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private readonly DistributeChromiumWebBrowser webBrowser;
        private readonly ReleaseMutexDelegate releaseMutex;
        private readonly JObject jobInfo;
        private readonly AccountSetting accountSetting;

        /// <summary>
        /// 下一次文件对话框返回的文件
        /// </summary>
        private readonly List<string> uploadFiles = new List<string>();

        /// <summary>
        /// 脚本上报的job信息
        /// </summary>
        public JObject jobScriptInfo = new JObject();

        public DistributeScriptCallbackManager(ChromiumWebBrowser webBrowser, ReleaseMutexDelegate releaseMutex, JObject jobInfo, AccountSetting accountSetting)
        {
            // Throws InvalidCastException unless the browser is a DistributeChromiumWebBrowser.
            this.webBrowser = (DistributeChromiumWebBrowser)webBrowser;
            this.releaseMutex = releaseMutex;
            this.jobInfo = jobInfo;
            this.accountSetting = accountSetting;
            // The handler gets this same list object, so later changes made in SetUploadFiles
            // reach it; it replaces any earlier dialog handler.
            webBrowser.DialogHandler = new DistributeFileDialogHandler(uploadFiles);
        }

        /// <summary>
        /// 合并到jobScriptInfo，log数组追加
        /// </summary>
        public void UpdateJobInfo(string json)
        {
            // Objects merge recursively: later scalars win, nulls are ignored and arrays are
            // appended, so {log:[a]} plus {log:[b],step:2} gives {log:[a,b],step:2}.
            jobScriptInfo.Merge(JsonConvert.DeserializeObject<JObject>(json), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Concat });
        }

        /// <summary>
        /// 合并后保存job，并释放mutex
        /// </summary>
        /// <param name="json">{state, message}</param>
        public void SubmitJobInfo(string json)
        {
            // Merging first puts the final state and message into the result that is sent as well.
            UpdateJobInfo(json);
            JObject submit = JsonConvert.DeserializeObject<JObject>(json);
            BaseResponse<JObject> response = ContentDistributeService.SaveDistributeJob((string)jobInfo["jobId"], (string)submit["state"], (string)submit["message"], jobScriptInfo, accountSetting.Token);
            // A failed save is only logged; the mutex is released either way.
            if (response.Code != 200)
            {
                log.Error("更新job状态失败！jobId={0}, code={1}, message={2}", jobInfo["jobId"], response.Code, response.Message);
            }
            // jobInfo must carry jobId and offset; the offset identifies the mutex to release.
            releaseMutex((long)jobInfo["offset"]);
        }

        /// <summary>
        /// 继续执行等待中的action
        /// </summary>
        public void ActionContinue()
        {
            // Does nothing until the browser has an event; a ManualResetEvent stays set until it
            // is reset.
            webBrowser.ActionContinueEvent?.Set();
        }

        /// <summary>
        /// 设置下一次文件对话框返回的文件
        /// </summary>
        /// <param name="json">文件路径数组</param>
        public void SetUploadFiles(string json)
        {
            // Replaces rather than appends, so [a.png] leaves only that file.
            uploadFiles.Clear();
            uploadFiles.AddRange(JsonConvert.DeserializeObject<List<string>>(json));
        }
    }
}
