// Stand-in for Microsoft.WindowsMobile.Forms.SelectPictureDialog: hands on to the WinForms
// OpenFileDialog.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Forms
{
    public class SelectPictureDialog : IDisposable
    {
        private readonly OpenFileDialog dialog = new OpenFileDialog();

        public SelectPictureDialog()
        {
            dialog.Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*";
        }

        public string Title
        {
            get { return dialog.Title; }
            set { dialog.Title = value; }
        }

        public bool ShowDrmContent { get; set; }

        public bool ShowForwardLockedContent { get; set; }

        public string FileName
        {
            get { return dialog.FileName; }
        }

        public DialogResult ShowDialog()
        {
            return dialog.ShowDialog();
        }

        public void Dispose()
        {
            dialog.Dispose();
        }
    }
}
