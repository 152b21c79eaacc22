/*
 * Parsed from page JSON: Name becomes the tab header, WebAccountId names the cache folder, and the
 * cookies and user agent form the tab's session.
 */
namespace Sphecidae.Core.Entity
{
    /// <summary>
    /// 在独立Tab中打开的网站账户
    /// </summary>
    public class WebAccountLoginDto
    {
        public string WebAccountId { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string CookieData { get; set; }
        public string UserAgent { get; set; }
    }
}
