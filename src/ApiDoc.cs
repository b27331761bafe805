using System.Text.RegularExpressions;

namespace MelraZo.Client
{
    /// <summary>
    /// Cortex API Document
    /// </summary>
    internal class ApiDoc
    {
        /// <summary>
        /// 不需要登录就能调用(登录算法是依赖于它们的)的API
        /// </summary>
        List<string> _noLoginApi = new List<string>();

        public ApiDoc()
        {
            // These paths must stay callable before login because LoginAsync and the time sync go
            // through RequestAsync while IsLoggedIn is still false.
            this._noLoginApi.AddRange(new string[] {
                "server-time",
                "switch-status",
                "manifest-version",
                "update-package",
                "cortex10-url",
                "close-beta",
                "login",
                "game/:title",
                "categories",
                "games",
                "rcis",
                "rcis-downloader",
            });
        }

        /// <summary>
        /// 指定的路径是不是不需要登录，就能调用的API
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool IsNoLoginAPI(string path)
        {
            // Plain entries match the whole path case-insensitively. An entry with a ":name"
            // segment becomes a regex, and that match is case-sensitive and anchored, so
            // "game/:title" matches "game/x" (with an optional leading or trailing '/') only.
            return this._noLoginApi.Any(x =>
            {
                if (!x.Contains(":"))
                {
                    return string.Equals(x, path, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // 这种模式的 /game/:title/
                    var regex = Regex.Replace(x, @"\:[^/]+", "[^/]+");
                    return Regex.IsMatch(path, "^/?" + regex + "/?$");
                }

            });
        }
    }
}
