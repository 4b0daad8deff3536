/*
 * Decides where data files are written. The extension methods check a generator's root folder and,
 * on request, let the user pick a new one. PseudoFileNameGenerator always returns one fixed path.
 * The two date-time generators build names from the description, an identifier and the current
 * minute, and fall back to a dataLogs folder next to the executable when the root folder fails the
 * check. The continuation generator also adds a numbered suffix and skips existing files when
 * continuing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using Utils;

using static Utils.FileSystemHelpers;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace DataLogViewer
{
    public static class IFileNameGeneratorExtension
    {
		/// <summary>
		/// Opens a folder picker at the current root. RootFolder changes only if the user confirms
		/// and the chosen directory passes the data-saving check. Otherwise it is left unchanged
		/// and false is returned.
		/// </summary>
		public static bool ChangeFileSavingFolder(this IFileNameGenerator generator)
		{
			var d = new Utils.FolderSelectDialog();
			d.Title = "Select folder for .dat files";
			d.SetSafeInitialPath(generator.RootFolder);
			if (d.ShowDialog() && Utils.FileSystemHelpers.CheckIfDirIsValidForDataSaving(d.FileName))
			{
				generator.RootFolder = d.FileName;
				return true;
			}
			return false;
		}
		/// <summary>
		/// When the folder fails the check, the result depends on showDialogIfNot: with the dialog,
		/// it is whether the user picked a valid folder; without it, false.
		/// </summary>
		public static bool IsfileSavingFolderValid (this IFileNameGenerator generator, bool showDialogIfNot = true)
        {
            if (Utils.FileSystemHelpers.CheckIfDirIsValidForDataSaving(generator.RootFolder))
            {
                return true;
            }
            else if (showDialogIfNot)
            {
                return generator.ChangeFileSavingFolder();
            }
            return false;
        }
    }
    class PseudoFileNameGenerator : IFileNameGenerator
    {
        public string RootFolder
        {
            // The root folder is derived from the fixed file path, not stored separately.
            get { return Path.GetDirectoryName(FullFilePath); }
            set
            {
                if (string.Equals(RootFolder, value, StringComparison.Ordinal))
                {
                    return;
                }
                OnPropertyChanged();
            }
        }

        public string Description
        {
            get => description;
            set
            {
                if (string.Equals(description, value, StringComparison.Ordinal))
                {
                    return;
                }
                description = value;
                OnPropertyChanged();
            }
        }

        public string FileFormatUserInfo { get { return "";  } }

		public string FullFilePath { get; }

		private string description = "";

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		public PseudoFileNameGenerator(string fullFilePath)
		{
			FullFilePath = fullFilePath;
		}
		public string GenerateFileName(bool hasCurrentFile, bool IsContinuation, string currentFileInUse)
        {
            // All arguments are ignored, so every call returns the same path.
            return FullFilePath;
		}
	}
    public class DateTimeFileNameGenerator : IFileNameGenerator
    {
        private string _RootFolder;
        private string _Description;
        private string _ID;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string RootFolder { get => _RootFolder;
            set
            {
                if (string.Equals(_RootFolder, value, StringComparison.Ordinal))
                {
                    return;
                }
                _RootFolder = value;
                OnPropertyChanged();
            }
        }
        public string Description { get => _Description;
            set
            {
                if (string.Equals(_Description, value, StringComparison.Ordinal))
                {
                    return;
                }
                _Description = value;
                OnPropertyChanged();
            }
        }
        public string ID { get => _ID;
            set
            {
                if (string.Equals(_ID, value, StringComparison.Ordinal))
                {
                    return;
                }
                _ID = value;
                OnPropertyChanged();
            }
        }
        public string FileFormatUserInfo { get { return "year-month-day-hour-minute"; } }

        public string GenerateFileName(bool hasCurrentFile, bool IsContinuation, string currentFileInUse)
        {
            // A blank root or the "notSet" marker suppresses the folder dialog, so the fallback
            // folder is used without asking.
            var hasFileSavingPath = !string.IsNullOrWhiteSpace(RootFolder) && RootFolder != "notSet";
            if (!this.IsfileSavingFolderValid(hasFileSavingPath))
            {
                // The fallback is the "dataLogs" subfolder of the running executable's directory.
                RootFolder = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "dataLogs");
            }
            return Path.Combine(RootFolder,
                $"{Description}({ID})_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture)}.dat");
        }
    }
    public class DateTimeWithContinuationsFileNameGenerator : IFileNameGenerator
    {
        private string _RootFolder;
        private string _Description;
        private int _Index;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string RootFolder { get => _RootFolder;
            set
            {
                if (string.Equals(_RootFolder, value, StringComparison.Ordinal))
                {
                    return;
                }
                _RootFolder = value;
                OnPropertyChanged();
            }
        }
        public string Description { get => _Description;
            set
            {
                if (string.Equals(_Description, value, StringComparison.Ordinal))
                {
                    return;
                }
                _Description = value;
                OnPropertyChanged();
            }
        }
        public int Index
        {
            get => _Index;
            set
            {
                if (_Index == value)
                {
                    return;
                }
                _Index = value;
                OnPropertyChanged();
            }
        }
        public string FileFormatUserInfo { get { return "year-month-day-hour-minute"; } }
        public string GenerateFileName(bool hasCurrentFile, bool IsContinuation, string currentFileInUse)
        {
            var hasFileSavingPath = !string.IsNullOrWhiteSpace(RootFolder) && RootFolder!="notSet";
            if (!this.IsfileSavingFolderValid(hasFileSavingPath))
            {
                RootFolder = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "dataLogs");
            }

            string path;
            int iter = 0;
            bool fileExists = false;
            do
            {
                fileExists = false;
                path = Path.Combine(RootFolder,
                $"{Description}({Index.ToString()})_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm", CultureInfo.InvariantCulture)}_continued_p{iter.ToString("000")}.dat");
                // Existing files are skipped only when continuing. Otherwise the first pass
                // returns the p000 name whether or not it exists. For example, when continuing
                // with p000 and p001 present, p002 is returned.
                if (IsContinuation && File.Exists(path))
                {
                    fileExists = true;
                }
                iter++;
            } while (fileExists && iter < 999);
            return path;
        }
    }
}
