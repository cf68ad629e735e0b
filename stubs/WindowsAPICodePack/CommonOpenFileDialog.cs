// Stand-in for Microsoft.WindowsAPICodePack's CommonOpenFileDialog (the package is not served): only the members the client calls,
// shown with WinForms' own dialogs (a FolderBrowserDialog for a folder picker, else an OpenFileDialog).
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public enum CommonFileDialogResult
	{
		None,
		Ok,
		Cancel
	}

	public class CommonOpenFileDialog : IDisposable
	{
		public bool IsFolderPicker;
		public string Title;
		public string InitialDirectory;
		public string FileName;

		public CommonFileDialogResult ShowDialog()
		{
			if (IsFolderPicker)
			{
				using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory ?? string.Empty })
				{
					if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
					FileName = dialog.SelectedPath;
					return CommonFileDialogResult.Ok;
				}
			}
			using (OpenFileDialog dialog = new OpenFileDialog { Title = Title, InitialDirectory = InitialDirectory })
			{
				if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
				FileName = dialog.FileName;
				return CommonFileDialogResult.Ok;
			}
		}

		public void Dispose()
		{
		}
	}
}
