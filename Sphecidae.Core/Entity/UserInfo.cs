/*
 * Parsed from page JSON: UserId keys the per-user cache folder, and Token becomes the service
 * token.
 */
namespace Sphecidae.Core.Entity
{
    /// <summary>
    /// 登录用户信息（登录页面以JSON交给UpdateLoginUserInfo）
    /// </summary>
    public class UserInfo
    {
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string Token { get; set; }
    }
}
