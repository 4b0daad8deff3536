using System;
using System.IO;
using Serilog;

namespace Utils
{
    /// <summary>
    /// File system helpers shared by the loggers and the configuration code.
    /// </summary>
    public static class FileSystemHelpers
    {
        /// <summary>
        /// The TOPAS setup folder of the KLEJĖ share. The share is site-specific, so this is a
        /// "KLEJA/TOPAS setup" folder under the common documents folder of this machine.
        /// </summary>
        public static string GetKlejaTopasSetupDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "KLEJA", "TOPAS setup");
        }

        /// <summary>
        /// True when the folder exists and a file can be created in it.
        /// </summary>
        public static bool CheckIfDirIsValidForDataSaving(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return false;
            }
            try
            {
                using (new FileStream(Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Folder {Folder} is not writable", path);
                return false;
            }
        }

        /// <summary>
        /// Deletes a folder tree, read-only files included. Files that cannot be removed are
        /// logged and left, so a caller can see what stayed by checking the folder afterwards.
        /// </summary>
        public static void DeleteDirectoryIncludingReadOnlyFiles(string path)
        {
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not delete {File}", file);
                }
            }
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not delete {Folder}", path);
            }
        }

        /// <summary>
        /// Writes the bytes to a temporary file beside the target and then moves it into place,
        /// so readers never see a half-written file.
        /// </summary>
        public static void AtomicWriteAllBytes(string path, byte[] bytes)
        {
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// AtomicWriteAllBytes for text (UTF-8).
        /// </summary>
        public static void AtomicWriteAllText(string path, string text)
        {
            AtomicWriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes(text));
        }
    }
}
