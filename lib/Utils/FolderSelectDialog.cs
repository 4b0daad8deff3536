using System.IO;
using System.Windows.Forms;

namespace Utils
{
    /// <summary>
    /// Folder picker; the chosen folder comes back in FileName.
    /// </summary>
    public class FolderSelectDialog
    {
        private string initialPath = "";

        public string Title { get; set; } = "";

        public string FileName { get; private set; } = "";

        /// <summary>
        /// Starts the dialog at the path only if that folder exists, so a stale setting does not
        /// make the dialog fail.
        /// </summary>
        public void SetSafeInitialPath(string path)
        {
            initialPath = !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) ? path : "";
        }

        /// <summary>
        /// True when the user confirmed a folder.
        /// </summary>
        public bool ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = initialPath })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                FileName = dialog.SelectedPath;
                return true;
            }
        }
    }
}
