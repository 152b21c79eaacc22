/*
 * Process-wide statics: App sets the service address at startup, MainWindow sets the account at
 * login, and other code reads both.
 */
using Sphecidae.Core.Entity;

namespace Sphecidae.Core.Conf
{
    public static class GlobalConf
    {
        /// <summary>
        /// 当前登录账户（登录时设置）
        /// </summary>
        public static AccountSetting accountSetting;

        /// <summary>
        /// 服务地址（启动时由Settings设置）
        /// </summary>
        public static string garmetiaServiceUrl;
    }
}
