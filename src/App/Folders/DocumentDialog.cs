using System;
using System.Windows.Forms;

namespace App.Folders
{
    /// <summary>
    /// A file chooser in the shape of OpenFileDialog, shown with FolderBrowserForm. FileName keeps
    /// its value unless a file is chosen.
    /// </summary>
    internal class DocumentDialog : IDisposable
    {
        private FolderBrowserForm form = new FolderBrowserForm();
        public string FileName;

        public string Title
        {
            set { form.Text = value; }
        }

        public string InitialDirectory
        {
            set { form.FolderPath = value; }
        }

        public DialogResult ShowDialog()
        {
            DialogResult result = form.ShowDialog();
            if (result == DialogResult.OK)
            {
                FileName = form.SelectedPath;
            }
            return result;
        }

        public void Dispose()
        {
            form.Dispose();
        }
    }
}
