/*
 * Builds service URLs and cache folders from the configured address and a root folder under local
 * application data.
 */
using Sphecidae.Core.Conf;
using System;
using System.IO;

namespace Sphecidae.Core.Util
{
    public static class GarmetiaUtil
    {
        internal static readonly string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garmetia", "cache");

        /// <summary>
        /// 服务地址 + path
        /// </summary>
        public static string url(string path)
        {
            // Plain concatenation: address A with path /x gives A/x. Until App.OnStartup sets the
            // address, it is null and only the path comes back.
            return GlobalConf.garmetiaServiceUrl + path;
        }

        /// <summary>
        /// 每个账户一个缓存目录
        /// </summary>
        public static string cachePath(long userId, string webAccountId)
        {
            // E.g. user 42 with account a1 gives cacheRoot\42\a1, beside the site's own
            // cacheRoot\garmetia.
            return Path.Combine(cacheRoot, userId.ToString(), webAccountId);
        }
    }
}
