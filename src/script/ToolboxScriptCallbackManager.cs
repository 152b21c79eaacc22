/*
 * Adds the toolbox's own calls to those of ScriptCallbackManager, built without a browser. Each
 * call forwards to a public delegate field and returns null, or does nothing, while that field is
 * unset.
 */
using Newtonsoft.Json;
using Sphecidae.Main.script;
using static Main.script.ScriptDelegateHelper;

namespace Sphecidae.Core.JSInterface.Extends
{
    /// <summary>
    /// 注册为toolbox的JS对象：mainFrame的Tab、登录、账户调用，加上toolbox自身的调用
    /// </summary>
    public class ToolboxScriptCallbackManager : ScriptCallbackManager
    {
        public CloseToolboxDelegate _CloseToolbox;
        public GetWebsiteInfo _GetWebsiteInfo;
        public GetMainUrl _GetMainUrl;

        public ToolboxScriptCallbackManager(NewTabDelegate newTab, UpdateLoginUserInfoDelegate updateLoginUserInfo)
            : base(null, newTab, updateLoginUserInfo)
        {
        }

        public void CloseToolbox()
        {
            _CloseToolbox?.Invoke();
        }

        /// <returns>主页面的网站信息（JSON）</returns>
        public string GetWebsiteInfo(string paramData)
        {
            // The JSON comes back on one line, e.g. {"a":1}, or null if the delegate is unset or
            // yields null.
            return _GetWebsiteInfo?.Invoke(paramData)?.ToString(Formatting.None);
        }

        public string GetMainUrl()
        {
            return _GetMainUrl?.Invoke();
        }
    }
}
