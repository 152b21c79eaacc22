/*
 * Holds the session settings for one browser tab. GarmetiaUserSetting is a single shared instance
 * that every tab of the site itself uses, with its cache under cacheRoot\garmetia.
 */
using Sphecidae.Core.Util;
using System.IO;

namespace Sphecidae.Core.Entity
{
    /// <summary>
    /// Tab页面的缓存目录、cookies（JSON数组）、UserAgent
    /// </summary>
    public class RequestSessionSetting
    {
        /// <summary>
        /// 网站自身的会话，缓存目录与各账户的并列
        /// </summary>
        public static RequestSessionSetting GarmetiaUserSetting { get; } = new RequestSessionSetting
        {
            CachePath = Path.Combine(GarmetiaUtil.cacheRoot, "garmetia"),
        };

        public string CachePath { get; set; }
        public string CookieData { get; set; }
        /// <summary>
        /// Null or empty keeps the browser's default user agent.
        /// </summary>
        public string UserAgent { get; set; }
    }
}
