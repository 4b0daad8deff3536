/*
 * Both methods resolve a per-serial-number folder under a setup directory, which defaults to the
 * one given by FileSystemHelpers. They start from the guess setupDir/currentYear/serial/subdir and
 * then scan each folder two levels down, taking one whose full path contains the serial number in
 * any letter case. That folder can be created on request; TryGetKlejaPath returns it, and
 * TryCopyFileToKleja copies a file into it. Both return null when the setup directory or the
 * resolved folder does not exist.
 */
using System;
using System.Net.NetworkInformation;
using System.IO;
using Utils;

namespace EvmeVia.Software
{
    public class LocalNetworkTools
    {
        #region --- Copy file to Kleja 

        /// <summary>
        /// Gets the default TOPAS setup directory in KLEJĖ folder.
        /// </summary>
        private static string _topasSetupDir
        {
            get
            {
                return FileSystemHelpers.GetKlejaTopasSetupDirectory();
            }
        }

        /// <summary>
        /// Gets KLEJĖ folder if it exists in form KLEJĖ folder + serialNumber + klejaProductSubdir. If directory does not exist, returns null.
        /// </summary>
        public static string TryGetKlejaPath(string serialNumber, string klejaProductSubdir = null, string topasSetupDir=null, bool createDirectoryPath = false)
        {
            topasSetupDir = topasSetupDir ?? _topasSetupDir;
            // A null subdirectory becomes an empty path part, so for setup dir D:\S and serial A12
            // the guess is D:\S\<current year>\A12.
            string klejaPath = Path.Combine(topasSetupDir, DateTime.Now.Year.ToString(), serialNumber, klejaProductSubdir ?? string.Empty);

            if (Directory.Exists(topasSetupDir))
            {
                foreach (var yearFolder in Directory.GetDirectories(topasSetupDir))
                {
                    // This rebuilds the same path as yearFolder from its last name part.
                    foreach (var workshiftFolder in Directory.GetDirectories(Path.Combine(topasSetupDir, Path.GetFileName(yearFolder))))
                    {
                        // The test runs on the whole path, setup directory included, so any
                        // substring match counts.
                        if (workshiftFolder.ToUpper().Contains(serialNumber.ToUpper()))
                        {
                            klejaPath = klejaProductSubdir == null ? workshiftFolder : Path.Combine(workshiftFolder, klejaProductSubdir);
                            // This break only leaves the inner loop, so a match under a later
                            // top-level folder replaces an earlier one.
                            break;
                        }
                    }
                }
                // Without createDirectoryPath, a missing guessed or matched folder yields null
                // below.
                if (createDirectoryPath && !Directory.Exists(klejaPath)) { Directory.CreateDirectory(klejaPath); }

                if (Directory.Exists(klejaPath))
                {
                    return klejaPath;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies a file from source path to original or created in KLEJĖ folder + serialNumber + klejaProductSubdir, if directory does not exist and createDirectoryPath parameter is true. If directory does not exist, returns null.
        /// </summary>
        public static string TryCopyFileToKleja(string source, string serialNumber, string klejaProductSubdir, string topasSetupDir=null, bool createDirectoryPath = true)
        {
            // A null serial number returns null before any file system access.
            if (serialNumber == null) { return null; }

            topasSetupDir = topasSetupDir ?? _topasSetupDir;
            string klejaPath = Path.Combine(topasSetupDir, DateTime.Now.Year.ToString(), serialNumber, klejaProductSubdir);

            if (Directory.Exists(topasSetupDir))
            {
                foreach (var yearFolder in Directory.GetDirectories(topasSetupDir))
                {
                    foreach (var workshiftFolder in Directory.GetDirectories(Path.Combine(topasSetupDir, Path.GetFileName(yearFolder))))
                    {
                        if (workshiftFolder.ToUpper().Contains(serialNumber.ToUpper()))
                        {
                            // With no break, the last matching folder found across all top-level
                            // folders is used.
                            klejaPath = Path.Combine(workshiftFolder, klejaProductSubdir);
                        }
                    }
                }
                // Here creation is the default, so a missing folder is normally made before
                // copying.
                if (createDirectoryPath && !Directory.Exists(klejaPath)) { Directory.CreateDirectory(klejaPath); }
                
                if (Directory.Exists(klejaPath))
                {
                    // An existing file of the same name is overwritten, and the destination path
                    // is returned.
                    File.Copy(source, Path.Combine(klejaPath, Path.GetFileName(source)), true);
                    return Path.Combine(klejaPath, Path.GetFileName(source));
                }
            }
            return null;
        }
        #endregion
    }
}
