using System;
using System.Windows.Forms;

namespace App
{
    static class Program
    {
        /// <summary>
        /// No argument starts the contacts window; an EditState name (Caption, Settings, Import,
        /// Records) starts the companion window in that mode.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.Run(new MainForm2());
                return;
            }
            Dialogs.MainForm.ActiveMode = (Dialogs.MainForm.EditState)Enum.Parse(typeof(Dialogs.MainForm.EditState), args[0]);
            Application.Run(new Dialogs.MainForm());
        }
    }
}
