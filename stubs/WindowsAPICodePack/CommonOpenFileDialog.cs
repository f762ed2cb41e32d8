// Stand-in for Microsoft.WindowsAPICodePack's CommonOpenFileDialog: a folder picker that hands on to WinForms' FolderBrowserDialog.
using System;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Ok is 0 and Cancel is 1 here, and None is missing; the Code Pack's enum is None 0, Ok 1,
    /// Cancel 2.
    /// </summary>
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog _dialog = new FolderBrowserDialog();

        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultDirectory { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureReadOnly { get; set; }
        public bool EnsureValidNames { get; set; }
        public bool Multiselect { get; set; }
        public bool ShowPlacesList { get; set; }

        // The chosen folder, once ShowDialog returned Ok.
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            _dialog.Description = Title;
            _dialog.SelectedPath = Directory.Exists(InitialDirectory) ? InitialDirectory : DefaultDirectory;
            if (_dialog.ShowDialog() != DialogResult.OK)
                return CommonFileDialogResult.Cancel;

            FileName = _dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose() => _dialog.Dispose();
    }
}
