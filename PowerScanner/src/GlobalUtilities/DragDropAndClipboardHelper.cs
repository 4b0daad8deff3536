using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Utils;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DependencyObject = System.Windows.DependencyObject;

namespace PowerScanner.GlobalUtilities
{
	public static class DragDropAndClipboardHelper
	{
		/// <summary>
		/// Resolved from the running executable on each call; an empty string when the main module
		/// is unavailable.
		/// </summary>
		private static string DragDropFolder
		{
			get
			{
				//Application startup path needs to be here, because when I save it as private field in the static constructor
				//it is no longer saved after the drag-drop event is finished
				var mainModule = Process.GetCurrentProcess().MainModule;
				return mainModule == null
					? string.Empty
					: Path.Combine(Path.GetDirectoryName(mainModule.FileName) ?? string.Empty, "DragDropTempFiles");
			}
		}

		private static string OriginImportFilterFile
		{
			get
			{
				var mainModule = Process.GetCurrentProcess().MainModule;
				return mainModule == null
					? string.Empty
					: Path.Combine(
						Path.GetDirectoryName(mainModule.FileName) ?? string.Empty, "Resources", "OriginImportFilter.oif");
			}
		}
		
		/// <summary>
		/// Because if there is no Import Filter in the folder that Origin will check, the import will fail
		/// </summary>
		/// <param name="folder"></param>
		private static void PutImportFilterInFolder(string folder)
		{
			// Creates the folder if needed; an existing filter copy is left as it is, so a changed
			// resource file is not picked up.
			Directory.CreateDirectory(folder);
			var destFileName = Path.Combine(folder, "OriginImportFilterFromRootFolder.oif");
			if (!File.Exists(destFileName))
			{
				// Throws if the resource is missing; this runs outside the try in the caller, so
				// the exception reaches the caller.
				File.Copy(OriginImportFilterFile, destFileName, true);
			}
		}

		public static void PutTextToClipboard(string tsvText)
		{
			var dragdropobj = new DataObject();
			dragdropobj.SetText(tsvText);

			try
			{
				// Passing true keeps the data on the clipboard after the application exits;
				// failures such as a locked clipboard are only logged.
				Clipboard.SetDataObject(dragdropobj, true);
			}
			catch (Exception e)
			{
				exceptionLogger.logException(e);
			}
		}

		private static void PutTextToDragDropFile(string tsvText, string description, DependencyObject sender)
		{
			PutImportFilterInFolder(DragDropFolder);
			try
			{
				// The description becomes the file name, so it must not contain characters invalid
				// in paths; an existing file is overwritten.
				var filePath = Path.Combine(DragDropFolder, description + ".tsv");
				// Line endings are converted to CRLF for the importing program.
				File.WriteAllText(filePath, tsvText.Replace("\n", "\r\n"), Encoding.UTF8);

				var data = new DataObject();
				data.SetData(DataFormats.FileDrop, new[] {filePath});
				// Blocks until the drag operation ends.
				DragDrop.DoDragDrop(sender, data, DragDropEffects.Copy);
			}
			catch (Exception e)
			{
				exceptionLogger.logException(e);
			}
		}

		public static void PutTextToDragDropAndClipboard(string tsvText, string description, DependencyObject sender)
		{
			PutTextToClipboard(tsvText);
			PutTextToDragDropFile(tsvText, description, sender);
		}
	}
}
