/*
 * Declares the delegate types through which browser tabs, their bound script objects and the main
 * window call one another. UcBrowserWindow keeps several of them as public fields and hands them
 * to its script callback managers. It builds others (close toolbox, read page info, read main URL)
 * from its own methods. The signatures fix what crosses each boundary: URLs with session settings
 * for new tabs, account DTOs for login and a JObject for page info. Delegates with an
 * IJavascriptCallback parameter carry a script function that the handler can call with its result.
 */
using CefSharp;
using Newtonsoft.Json.Linq;
using Sphecidae.Core.Entity;

namespace Main.script
{
    /// <summary>
    /// The class holds no state and serves only as a container for the nested delegate types; its
    /// constructor does nothing. Code imports it with using static so the types read like top-level
    /// names. GetWebsiteInfo and GetMainUrl lack the Delegate suffix, so their names match the
    /// UcBrowserWindow methods bound to them.
    /// </summary>
    public class ScriptDelegateHelper
    {
        public ScriptDelegateHelper()
        {
        }

        /// <summary>
        /// 主tab页面修改Title的处理（Main程序回调时使用）
        /// </summary>
        /// <param name="title"></param>
        public delegate void MainTabTitleSettingDelegate(string title);

        /// <summary>
        /// 主tab页面修改地址栏的处理（Main程序回调时使用）。
        /// </summary>
        /// <param name="url"></param>
        public delegate void MainTabUrlSettingDelegate(string url);

        /// <summary>
        /// 打开新Tab的委托。
        /// </summary>
        /// <param name="url">打开Tab页面的url地址</param>
        /// <param name="sessionSetting">Tab页面的cookies,useragent等信息</param>
        public delegate void NewTabDelegate(string url, RequestSessionSetting sessionSetting);

        /// <summary>
        /// 对话框显示文本信息（回调委托）
        /// </summary>
        /// <param name="message"></param>
        public delegate void ShowMessageDelegate(string message);

        /// <summary>
        /// 对话框显示处理完成，并退出该任务
        /// </summary>
        /// <param name="success"></param>
        public delegate void ExitTaskDelegate(bool success);

        /// <summary>
        /// 释放mutex（回调委托）
        /// </summary>
        /// <param name="offset">处理结束的kafka消息offset</param>
        public delegate void ReleaseMutexDelegate(long offset);

        /// <summary>
        /// 确认注入js的UserInfo用户信息
        /// </summary>
        /// <param name="data"></param>
        public delegate void ConfirmUserInfoDelegate(JObject data);

        /// <summary>
        /// 开始登录委托
        /// </summary>
        /// <param name="paramData">账户登录信息{"channel": 0,"name": ""}</param>
        /// <param name="javascriptCallback">js回调函数{code, message}</param>
        public delegate void TryLoginDelegate(string paramData, IJavascriptCallback javascriptCallback);

        /// <summary>
        /// 打开账户Tab委托
        /// </summary>
        /// <param name="userInfo"></param>
        public delegate void UpdateLoginUserInfoDelegate(UserInfo userInfo);

        /// <summary>
        /// 添加账户状态信息委托
        /// </summary>
        /// <param name="accountLoginInfo">账户登录信息</param>
        /// <param name="javascriptCallback">Callback回调函数{code, message}</param>
        public delegate void AddWebAccountHandlerDelegate(WebAccountLoginDto accountLoginInfo, IJavascriptCallback javascriptCallback);

        /// <summary>
        /// 开始登录账户委托
        /// </summary>
        /// <param name="accountLoginInfo">账户登录信息</param>
        public delegate void StartOpenAccountDelegate(WebAccountLoginDto accountLoginInfo);

        /// <summary>
        /// 获取主网站信息委托
        /// </summary>
        /// <returns>avatar：主页ICON，name：主页name，website：主页网站首页url参数，mainUrl：主页当前页面url参数</returns>
        public delegate JObject GetWebsiteInfo(string paramData);
        
        /// <summary>
        /// 关闭购物栏委托
        /// </summary>
        public delegate void CloseToolboxDelegate();
        
        /// <summary>
        /// 获取主页url
        /// </summary>
        /// <returns>页面url</returns>
        public delegate string GetMainUrl();
    }
}
