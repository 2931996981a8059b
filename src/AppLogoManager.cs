using System;
using System.Drawing;
using System.IO;

namespace QuickClipboard
{
    /// <summary>
    /// The custom logo is a copy kept in the data folder, so the settings hold only its file name
    /// and the logo survives the original being moved or deleted. No file stands for the default
    /// logo: UiTheme draws it.
    /// </summary>
    internal static class AppLogoManager
    {
        private const long MaximumLogoBytes = 20L * 1024 * 1024;

        /// <summary>
        /// Keeps only a bare file name, so a settings file cannot point the logo outside the data
        /// folder; anything else means the default logo.
        /// </summary>
        internal static string NormalizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            string trimmed = fileName.Trim();
            if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || trimmed == "." || trimmed == "..")
            {
                return null;
            }

            return trimmed;
        }

        /// <summary>
        /// The full path of the configured copy, or null when there is none or it is gone.
        /// </summary>
        internal static string ResolveConfiguredPath(string fileName)
        {
            string normalized = NormalizeFileName(fileName);
            if (normalized == null)
            {
                return null;
            }

            string path = Path.Combine(AppLog.DataDirectory, normalized);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// The file is read into memory so it is not kept locked. GDI+ needs the stream for as long
        /// as the image lives, so the caller gets both and disposes both.
        /// </summary>
        internal static Image LoadImage(string path, out Stream stream)
        {
            var memory = new MemoryStream(File.ReadAllBytes(path));
            try
            {
                Image image = Image.FromStream(memory);
                stream = memory;
                return image;
            }
            catch
            {
                memory.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Falls back to the drawn default, with no stream, when no custom logo is configured or
        /// the copy cannot be loaded.
        /// </summary>
        internal static Image LoadConfiguredOrDefaultImage(string fileName, out Stream stream)
        {
            string path = ResolveConfiguredPath(fileName);
            if (path != null)
            {
                try
                {
                    return LoadImage(path, out stream);
                }
                catch (Exception error)
                {
                    AppLog.Write("Failed to load the configured application logo.", error);
                }
            }

            stream = null;
            return UiTheme.DrawDefaultLogo(64);
        }

        /// <summary>
        /// Turns the logo chosen in the settings page into the file name to save. A newly chosen
        /// image is checked and copied under a new name, so the copy in use is never overwritten;
        /// choosing the copy already in use keeps its name, and no choice means the default logo.
        /// </summary>
        internal static string ImportSelection(string pendingPath, string currentFileName)
        {
            if (string.IsNullOrWhiteSpace(pendingPath))
            {
                return null;
            }

            string sourcePath = Path.GetFullPath(pendingPath);
            string currentPath = ResolveConfiguredPath(currentFileName);
            if (currentPath != null && string.Equals(Path.GetFullPath(currentPath), sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeFileName(currentFileName);
            }

            if (new FileInfo(sourcePath).Length > MaximumLogoBytes)
            {
                throw new InvalidDataException("The logo file is larger than 20 MB.");
            }

            Stream stream;
            using (LoadImage(sourcePath, out stream))
            using (stream)
            {
            }

            string fileName = "logo-" + Guid.NewGuid().ToString("N") + Path.GetExtension(sourcePath);
            File.Copy(sourcePath, Path.Combine(AppLog.DataDirectory, fileName));
            return fileName;
        }
    }
}
