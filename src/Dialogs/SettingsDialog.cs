using System.Windows.Forms;

namespace Dialogs
{
    /// <summary>
    /// Asks for one line of text under a heading and a body text; closes with OK or Cancel.
    /// </summary>
    internal class SettingsDialog : Form
    {
        public enum ImeConversionMode
        {
            Hiragana, Alphanumeric,
        }

        public Label HeadingLabel = new Label();
        public Label BodyLabel = new Label();
        public TextBox InputBox = new TextBox();

        public SettingsDialog(string title)
        {
            Button ok = new Button();
            Button cancel = new Button();
            ok.Text = DialogResult.OK.ToString();
            ok.DialogResult = DialogResult.OK;
            cancel.Text = DialogResult.Cancel.ToString();
            cancel.DialogResult = DialogResult.Cancel;
            HeadingLabel.Dock = BodyLabel.Dock = InputBox.Dock = ok.Dock = cancel.Dock = DockStyle.Top;
            // Docked controls stack in reverse order of adding: heading, body, input, OK, Cancel.
            Controls.AddRange(new Control[] { cancel, ok, InputBox, BodyLabel, HeadingLabel });
            AcceptButton = ok;
            CancelButton = cancel;
            ActiveControl = InputBox;
            Text = title;
        }

        public ImeConversionMode ConversionMode
        {
            set { InputBox.ImeMode = value == ImeConversionMode.Hiragana ? ImeMode.Hiragana : ImeMode.Alpha; }
        }
    }
}
