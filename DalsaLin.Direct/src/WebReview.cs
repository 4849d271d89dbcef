using System;
using System.Linq;

namespace DalsaLin.Direct
{
    /// <summary>The review page on belsarel.com.</summary>
    public static class WebReview
    {
        /// <summary>The languages of the website.</summary>
        static readonly string[] Languages =
        {
            "en", "de", "fr", "es", "it", "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant", "el",
        };

        /// <summary>The app's page on belsarel.com.</summary>
        public const string Page = "code";

        /// <param name="language">Matched against the website's languages regardless of case; en or an unknown language leads to the root of the site.</param>
        /// <param name="install">Goes into the fragment of the address.</param>
        public static Uri Address(string page, string language, string install)
        {
            // The match ignores case, and a null language matches nothing, which leads to the root
            // of the site.
            var site = Languages.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
            var folder = site is null or "en" ? "" : site.ToLowerInvariant() + "/";
            return new Uri($"https://belsarel.com/{folder}{page}/review#install={install}");
        }
    }
}
