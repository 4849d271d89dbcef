using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalsaLin.Direct
{
    /// <summary>Where the links of the app go.</summary>
    public static class Website
    {
        public const string Home = "https://belsarel.com";
        public const string SitePath = "code";
        public const string SupportMail = "support@belsarel.com";

        /// <summary>The language folders of the website; en has none.</summary>
        static readonly HashSet<string> Folders = new(StringComparer.OrdinalIgnoreCase)
        {
            "de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant", "el",
        };

        /// <summary>en lives in the root of belsarel.com — every other language is one of these subfolders.</summary>
        public static string Folder(string language)
        {
            // Underscores become hyphens, so "pt_BR" finds "pt-br". Null, "en" and unknown tags
            // give null, which means English.
            var tag = (language ?? "").Replace('_', '-').ToLowerInvariant();
            return Folders.Contains(tag) ? tag : null;
        }

        /// <summary>Goes from the culture up through its parents until one has a folder.</summary>
        /// <returns>The subfolder, or <c>null</c> for English.</returns>
        public static string Folder(CultureInfo culture)
        {
            // The invariant culture has an empty name and ends every parent chain. "de-AT" finds
            // "de", "zh-Hant-TW" finds "zh-hant", and "pt-PT" and "en-US" reach the end and give
            // English.
            for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
                if (Folder(c.Name) is { } folder) return folder;
            return null;
        }

        /// <summary>The language name the website itself spells a language with. A culture belsarel.com has no page in falls back to en.</summary>
        /// <returns>"de", "pt-BR", "zh-Hant", …</returns>
        public static string Language(CultureInfo culture) =>
            Folder(culture) switch
            {
                "pt-br" => "pt-BR",
                "zh-hans" => "zh-Hans",
                "zh-hant" => "zh-Hant",
                { } folder => folder,
                null => "en",
            };

        /// <summary>
        /// A culture without a folder, for example en-GB, gives the English address.
        /// </summary>
        public static string Url(Page page, CultureInfo culture) => Url(page, Folder(culture));

        /// <param name="folder">A language folder, or <c>null</c> for English.</param>
        public static string Url(Page page, string folder)
        {
            // Page.Support, and any value outside the enum, go to "support", which has no code/
            // prefix.
            var site = page switch
            {
                Page.Home => SitePath,
                Page.Help => "code/help",
                Page.WhatsNew => "code/whats-new",
                Page.Privacy => "code/privacy",
                Page.Download => "code/download",
                _ => "support",
            };
            return folder is null ? $"{Home}/{site}" : $"{Home}/{folder}/{site}";
        }

        /// <summary>
        /// The coffee anchor sits on the home page of the language folder, or on the root for
        /// English.
        /// </summary>
        public static string CoffeeUrl(CultureInfo culture) =>
            Folder(culture) is { } folder ? $"{Home}/{folder}/#coffee" : $"{Home}/#coffee";

        /// <summary>A mail to support with the app name as its subject.</summary>
        public static string SupportMailUrl(string appName) =>
            $"mailto:{SupportMail}?subject={Uri.EscapeDataString(appName)}";

        /// <summary>The pages of the website the app links to.</summary>
        public enum Page { Home, Help, WhatsNew, Privacy, Download, Support }
    }
}
