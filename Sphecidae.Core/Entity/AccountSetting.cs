/*
 * Pairs the logged-in user with its token; MainWindow copies Token from UserInfo.Token.
 */
namespace Sphecidae.Core.Entity
{
    /// <summary>
    /// 当前登录账户
    /// </summary>
    public class AccountSetting
    {
        public UserInfo UserInfo { get; set; }
        public string Token { get; set; }
    }
}
