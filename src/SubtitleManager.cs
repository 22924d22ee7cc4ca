using System;
using System.Collections.Generic;
using System.Globalization;

namespace aTubeCatcher
{
    /// <summary>
    /// Subtitles of one media item. Fields rather than properties, because callers pass them by
    /// ref.
    /// </summary>
    public struct SubtitlesInfo
    {
        public List<SubtitleItem> items;
        public SubtitleItem selectedItem;
        public string localfile;
        public bool insertIntoVideo;
        public bool isDownloading;
    }

    /// <summary>
    /// One subtitle track offered by a site: its language code (for example "en" or "pt-BR"),
    /// file extension without the dot, and the URL of the file.
    /// </summary>
    public struct SubtitleItem
    {
        public string language { get; set; }
        public string extension { get; set; }
        public string url { get; set; }

        /// <summary>
        /// The language's name in the current UI culture followed by its code, for example
        /// "English (en)"; the bare code when it names no known culture.
        /// </summary>
        public string languageDisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(language))
                    return string.Empty;
                try
                {
                    CultureInfo culture = CultureInfo.GetCultureInfo(language);
                    // An unknown code can still yield a culture whose name is the code itself.
                    if (!string.IsNullOrEmpty(culture.DisplayName) && !string.Equals(culture.DisplayName, language, StringComparison.OrdinalIgnoreCase))
                        return culture.DisplayName + " (" + language + ")";
                }
                catch (Exception)
                {
                }
                return language;
            }
        }
    }

    public static class SubtitleManager
    {
        /// <summary>
        /// Returns the item whose language equals the given one, ignoring case; failing that the
        /// first item whose language is part of it, so "en-US" finds "en". Returns
        /// default(SubtitleItem), whose url is null, when nothing matches.
        /// </summary>
        public static SubtitleItem GetSubtitleItem(string language, ref List<SubtitleItem> items)
        {
            if (string.IsNullOrEmpty(language))
                return default(SubtitleItem);

            foreach (SubtitleItem item in items)
            {
                if (string.Equals(item.language, language, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            foreach (SubtitleItem item in items)
            {
                // An empty language would be found inside any name, so it never matches here.
                if (!string.IsNullOrEmpty(item.language) && language.IndexOf(item.language, StringComparison.OrdinalIgnoreCase) >= 0)
                    return item;
            }
            return default(SubtitleItem);
        }
    }
}
