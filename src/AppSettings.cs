/*
 * Persists user preferences (history size, language, optional logo file name and theme) as JSON in
 * the app data directory using DataContractJsonSerializer. Loading tries the main file, then its
 * ".bak" copy, and otherwise falls back to defaults; settings read from disk are normalized before
 * they are returned. Saving normalizes the instance, writes it to a uniquely named temporary file
 * and then swaps that file into place, and a successful File.Replace keeps the previous file as
 * the backup. One static lock serializes all loads and saves within the process.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace QuickClipboard
{
    [DataContract]
    sealed class AppSettings
    {
        internal const int DefaultMaximumHistoryEntries = 30;
        internal const int MinimumHistoryEntries = 10;
        internal const int MaximumHistoryEntriesLimit = 100;

        internal const string DefaultLanguage = ChineseLanguage;
        internal const string ChineseLanguage = "zh-CN";
        internal const string EnglishLanguage = "en-US";
        internal const string DefaultTheme = LightTheme;
        internal const string LightTheme = "light";
        internal const string DarkTheme = "dark";

        /// <summary>
        /// Static and shared by every instance, so a load and a save of any path never overlap
        /// within the process.
        /// </summary>
        static readonly object SyncRoot = new object();

        /// <summary>
        /// Data contract deserialization creates objects without running this constructor, so
        /// fields missing from the JSON arrive as 0 or null and are only repaired by Normalize.
        /// </summary>
        internal AppSettings()
        {
            _maximumHistoryEntries = DefaultMaximumHistoryEntries;
            _language = DefaultLanguage;
            _theme = DefaultTheme;
        }

        [DataMember(Name = "maximumHistoryEntries", Order = 1)]
        private int _maximumHistoryEntries;

        [DataMember(Name = "language", Order = 2)]
        private string _language;

        /// <summary>
        /// EmitDefaultValue=false leaves the key out of the JSON when no custom logo is set,
        /// instead of writing null.
        /// </summary>
        [DataMember(Name = "customLogoFileName", Order = 3, EmitDefaultValue = false)]
        private string _customLogoFileName;

        /// <summary>
        /// Because SaveToPath normalizes first, the theme is never null when written, so this key
        /// is always present in saved files.
        /// </summary>
        [DataMember(Name = "theme", Order = 4, EmitDefaultValue = false)]
        private string _theme;

        internal int MaximumHistoryEntries
        {
            get { return _maximumHistoryEntries; }
            set { _maximumHistoryEntries = value; }
        }

        internal string Language
        {
            get { return _language; }
            set { _language = value; }
        }

        internal string CustomLogoFileName
        {
            get { return _customLogoFileName; }
            set { _customLogoFileName = value; }
        }

        internal string Theme
        {
            get { return _theme; }
            set { _theme = value; }
        }

        internal static string SettingsPath
        {
            get { return Path.Combine(AppLog.DataDirectory, "settings.json"); }
        }

        internal static AppSettings Load()
        {
            return LoadFromPath(SettingsPath);
        }

        internal bool Save()
        {
            return SaveToPath(SettingsPath);
        }

        internal void Normalize()
        {
            // Clamps and canonicalizes each field in place, so the caller's instance also changes.
            // For example, a stored count of 5 becomes 10 and a language of "fr-FR" becomes
            // "zh-CN".
            _maximumHistoryEntries = NormalizeMaximumHistoryEntries(_maximumHistoryEntries);
            _language = NormalizeLanguage(_language);
            _customLogoFileName = AppLogoManager.NormalizeFileName(_customLogoFileName);
            _theme = NormalizeTheme(_theme);
        }

        /// <summary>
        /// Clamps to the range 10–100. For example, 0 gives 10, 250 gives 100, and 42 stays 42.
        /// </summary>
        internal static int NormalizeMaximumHistoryEntries(int value)
        {
            if (value < MinimumHistoryEntries)
            {
                return MinimumHistoryEntries;
            }
            if (value > MaximumHistoryEntriesLimit)
            {
                return MaximumHistoryEntriesLimit;
            }
            return value;
        }

        /// <summary>
        /// Any value other than a case-insensitive "en-US", including null, maps to Chinese. For
        /// example, "EN-us" returns "en-US".
        /// </summary>
        internal static string NormalizeLanguage(string language)
        {
            return string.Equals(language, EnglishLanguage, StringComparison.OrdinalIgnoreCase)
                ? EnglishLanguage
                : ChineseLanguage;
        }

        /// <summary>
        /// Unlike NormalizeLanguage, this tells whether a value is one of the two known codes, so a
        /// caller can detect an unknown value instead of silently falling back.
        /// </summary>
        internal static bool IsSupportedLanguage(string language)
        {
            return string.Equals(language, ChineseLanguage, StringComparison.OrdinalIgnoreCase)
                || string.Equals(language, EnglishLanguage, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only a case-insensitive "dark" stays dark. Null or any other value becomes light.
        /// </summary>
        internal static string NormalizeTheme(string theme)
        {
            return string.Equals(theme, DarkTheme, StringComparison.OrdinalIgnoreCase)
                ? DarkTheme
                : LightTheme;
        }

        internal static AppSettings LoadFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A settings path is required.", "path");
            }

            lock (SyncRoot)
            {
                AppSettings settings;
                Exception mainException;
                // A false result with a null exception means the file does not exist. A non-null
                // exception means the file exists but could not be read.
                if (TryDeserialize(path, out settings, out mainException))
                {
                    settings.Normalize();
                    return settings;
                }

                string backupPath = path + ".bak";
                Exception backupException;
                if (TryDeserialize(backupPath, out settings, out backupException))
                {
                    settings.Normalize();
                    // The main file is logged only if it existed but failed, so a missing main
                    // file with a valid backup loads silently.
                    if (mainException != null)
                    {
                        AppLog.Write("The settings file was invalid; the backup was loaded.", mainException);
                    }
                    return settings;
                }

                // Only one failure is logged, and the main file's error takes precedence over the
                // backup's.
                if (mainException != null)
                {
                    AppLog.Write("Failed to load application settings; defaults will be used.", mainException);
                }
                else if (backupException != null)
                {
                    AppLog.Write("Failed to load the application settings backup; defaults will be used.", backupException);
                }

                // This is reached when neither file exists or both fail, and the fresh defaults
                // are not written back to disk.
                return new AppSettings();
            }
        }

        internal bool SaveToPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A settings path is required.", "path");
            }

            lock (SyncRoot)
            {
                Normalize();

                string fullPath = Path.GetFullPath(path);
                string directory = Path.GetDirectoryName(fullPath);
                // The GUID suffix keeps concurrent writers from sharing a temporary file, and
                // FileMode.CreateNew fails rather than overwrite an existing one.
                string temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                string backupPath = fullPath + ".bak";

                try
                {
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                    using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        serializer.WriteObject(stream, this);
                        // Flushing to disk before the swap ensures the file that replaces the
                        // target has its content written.
                        stream.Flush(true);
                    }

                    // File.Replace requires an existing target, so the first save simply moves the
                    // temporary file into place.
                    if (File.Exists(fullPath))
                    {
                        ReplaceExistingFile(temporaryPath, fullPath, backupPath);
                    }
                    else
                    {
                        File.Move(temporaryPath, fullPath);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    AppLog.Write("Failed to save application settings.", ex);
                    return false;
                }
                finally
                {
                    // After a successful Replace or Move the temporary file is gone, so this only
                    // removes leftovers from a failed write.
                    TryDeleteFile(temporaryPath);
                }
            }
        }

        static bool TryDeserialize(string path, out AppSettings settings, out Exception exception)
        {
            settings = null;
            exception = null;
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The "as" cast yields null when the JSON holds a null or a non-settings
                    // value, and the check below turns that into a SerializationException.
                    settings = serializer.ReadObject(stream) as AppSettings;
                }

                if (settings == null)
                {
                    exception = new SerializationException("The settings file did not contain a settings object.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                settings = null;
                return false;
            }
        }

        /// <summary>
        /// The old backup is deleted before the replace. If Replace throws IOException or
        /// PlatformNotSupportedException, the new content is copied over the target instead, and no
        /// backup of the previous file is created.
        /// </summary>
        static void ReplaceExistingFile(string temporaryPath, string targetPath, string backupPath)
        {
            try
            {
                TryDeleteFile(backupPath);
                File.Replace(temporaryPath, targetPath, backupPath, true);
            }
            catch (IOException)
            {
                File.Copy(temporaryPath, targetPath, true);
                TryDeleteFile(temporaryPath);
            }
            catch (PlatformNotSupportedException)
            {
                File.Copy(temporaryPath, targetPath, true);
                TryDeleteFile(temporaryPath);
            }
        }

        /// <summary>
        /// Deletes the file if it exists and ignores every exception, so cleanup never changes the
        /// caller's result.
        /// </summary>
        static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Cleanup failure should not change settings persistence semantics.
            }
        }
    }
}
