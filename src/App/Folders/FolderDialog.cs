using System;
using System.Windows.Forms;

namespace App.Folders
{
    /// <summary>
    /// A folder chooser in the shape of FolderBrowserDialog, shown with DirectoryPickerForm.
    /// </summary>
    internal class FolderDialog : IDisposable
    {
        private DirectoryPickerForm picker = new DirectoryPickerForm();

        public string Description
        {
            set { picker.Text = value; }
        }

        public string SelectedPath
        {
            get { return picker.GetSelectedPath(); }
            set { picker.SetSelectedPath(value); }
        }

        public bool ShowNewFolderButton
        {
            set { picker.SetNewFolderEnabled(value); }
        }

        public DialogResult ShowDialog()
        {
            return picker.ShowDialog();
        }

        public void Dispose()
        {
            picker.Dispose();
        }

        // FolderBrowserForm's names for the same members.
        public void SetFolder(string path)
        {
            SelectedPath = path;
        }

        public void SetTitle(string title)
        {
            Description = title;
        }

        public string GetFolder()
        {
            return SelectedPath;
        }

        public void Release()
        {
            Dispose();
        }
    }
}
