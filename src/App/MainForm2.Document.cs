namespace App
{
    using System.Windows.Forms;
    using Microsoft.WindowsCE.Forms;
    using Microsoft.WindowsMobile.Status;
    using Microsoft.WindowsMobile.Telephony;

    using Microsoft.WindowsMobile.Forms;
    using Microsoft.WindowsMobile.PocketOutlook.MessageInterception;
    using Microsoft.WindowsMobile.PocketOutlook;
    using App;
    using System.Runtime.CompilerServices;

    internal partial class MainForm2 : Form
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Navigate(string message)
        {
            // Shorthand that always passes notify as true.
            Navigate(message, true);
        }

        /// <summary>
        /// Runs ShowErrorMessage with message and notify on the form's thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Navigate(string message, bool notify)
        {
            Invoke(new NavigateHandler(ShowErrorMessage), message, notify);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Shutdown()
        {
            Document.SetBusy(false);
            // Either display mode sets the store busy again.
            if (ContactSettings.DisplayModeSetting != 0)
            {
                Document.SetBusy(true);
            }
            else
            {
                Document.SetBusy(true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunLocked(bool redraw)
        {
            object syncObject;
            // The same object is kept in syncObject so Exit releases exactly what Enter took, even if
            // SyncRoot changes meanwhile.
            System.Threading.Monitor.Enter(syncObject = SyncRoot);
            try
            {
                Document.Reload();
                LoadSkin(redraw, true);
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FlushLocked(bool redraw)
        {
            object syncObject;
            System.Threading.Monitor.Enter(syncObject = SyncRoot);
            try
            {
                Document.Reload();
            }
            finally
            {
                System.Threading.Monitor.Exit(syncObject);
            }
        }
    }
}
