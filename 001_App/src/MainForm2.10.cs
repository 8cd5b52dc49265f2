using System.Windows.Forms;

namespace App
{
    internal partial class MainForm2 : Form
    {
    }
}
