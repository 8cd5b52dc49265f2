using System;
using System.Windows.Forms;

namespace App
{
    static class Program
    {
        /// <summary>
        /// No argument starts the contacts window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MainForm2());
        }
    }
}
