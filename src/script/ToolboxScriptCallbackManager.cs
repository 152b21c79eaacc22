using CefSharp;
using Newtonsoft.Json;
using Sphecidae.Core.Entity;
using static Main.script.ScriptDelegateHelper;

namespace Sphecidae.Core.JSInterface.Extends
{
    /// <summary>
    /// 注册为toolbox的JS对象
    /// </summary>
    public class ToolboxScriptCallbackManager
    {
        private readonly NewTabDelegate _NewTab;
        private readonly UpdateLoginUserInfoDelegate _UpdateLoginUserInfo;

        public AddWebAccountHandlerDelegate _AddWebAccountHandler;
        public StartOpenAccountDelegate _StartOpenAccount;
        public CloseToolboxDelegate _CloseToolbox;
        public GetWebsiteInfo _GetWebsiteInfo;
        public GetMainUrl _GetMainUrl;

        public ToolboxScriptCallbackManager(NewTabDelegate newTab, UpdateLoginUserInfoDelegate updateLoginUserInfo)
        {
            _NewTab = newTab;
            _UpdateLoginUserInfo = updateLoginUserInfo;
        }

        public void NewTab(string url)
        {
            _NewTab?.Invoke(url, RequestSessionSetting.GarmetiaUserSetting);
        }

        /// <param name="json">UserInfo</param>
        public void UpdateLoginUserInfo(string json)
        {
            _UpdateLoginUserInfo?.Invoke(JsonConvert.DeserializeObject<UserInfo>(json));
        }

        /// <param name="json">WebAccountLoginDto</param>
        /// <param name="callback">{code, message}</param>
        public void AddWebAccount(string json, IJavascriptCallback callback)
        {
            _AddWebAccountHandler?.Invoke(JsonConvert.DeserializeObject<WebAccountLoginDto>(json), callback);
        }

        /// <param name="json">WebAccountLoginDto</param>
        public void StartOpenAccount(string json)
        {
            _StartOpenAccount?.Invoke(JsonConvert.DeserializeObject<WebAccountLoginDto>(json));
        }

        public void CloseToolbox()
        {
            _CloseToolbox?.Invoke();
        }

        /// <returns>主页面的网站信息（JSON）</returns>
        public string GetWebsiteInfo(string paramData)
        {
            return _GetWebsiteInfo?.Invoke(paramData)?.ToString(Formatting.None);
        }

        public string GetMainUrl()
        {
            return _GetMainUrl?.Invoke();
        }
    }
}
