/*
 * Returns one of two shared string sets: English only for a case-insensitive "en-US", and Chinese
 * for anything else, including null.
 */
using System;

namespace QuickClipboard
{
    static class AppStrings
    {
        static readonly AppStringSet Chinese = new AppStringSet(false);
        static readonly AppStringSet English = new AppStringSet(true);

        internal static AppStringSet ForLanguage(string language)
        {
            return string.Equals(language, AppSettings.EnglishLanguage, StringComparison.OrdinalIgnoreCase)
                ? English
                : Chinese;
        }
    }
}
