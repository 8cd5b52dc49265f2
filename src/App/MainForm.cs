using System;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// The contacts window's pop-up: a message, a question, an input box or a list of buttons.
	/// MainForm2.ShowPopup composes its skinned picture on the board and hands over the
	/// caption, the text, the input box size and the touch rectangles of its buttons; the GDI
	/// stand-in draws no pixels, so the form shows them with WinForms controls. The answer goes
	/// to MainForm2.Aborted, which a No or Cancel clears.
	/// </summary>
	internal class MainForm : Form
	{
		// 0 (Question) and 3 (input box) have the two buttons, Warning only the first, 4 the
		// caller's buttons and a last one; the others have none and close on a click.
		public enum ViewMode
		{
			Question = 0, Warning = 1, b = 1, List = 2, Full = 5,
		}

		// Clicks on pop-up buttons so far.
		public static int clickCount;

		public string statusText;
		public TextBox inputBox = new TextBox();
		// The two buttons on the board: view is OK or Yes, selection No or Cancel; zero when the
		// mode has no such button.
		public NativeMethods.BoundsRect viewBounds;
		public NativeMethods.BoundsRect selectionBounds;

		private ViewMode mode;
		// The board's button faces, one pair per button in mode 4.
		private IntPtr[] normalDcs;
		private FlowLayoutPanel panel = new FlowLayoutPanel();

		public MainForm(bool fullScreen, MainForm.ViewMode mode, string caption, ref NativeGdi.UShortPair inputPos, ref NativeGdi.NativeSize inputSize, ref IntPtr[] normalDcs, ref IntPtr[] pressedDcs) : this(fullScreen, mode, caption, ref inputPos, ref inputSize)
		{
			this.normalDcs = normalDcs;
		}

		public MainForm(bool fullScreen, MainForm.ViewMode mode, string caption, ref NativeGdi.UShortPair inputPos, ref NativeGdi.NativeSize inputSize)
		{
			this.mode = mode;
			Text = caption;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			ShowInTaskbar = false;
			MinimizeBox = MaximizeBox = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			if (fullScreen)
				WindowState = FormWindowState.Maximized;
			panel.FlowDirection = FlowDirection.TopDown;
			panel.AutoSize = true;
			panel.Click += Dismiss;
			Controls.Add(panel);
			inputBox.Width = inputSize.Width;
			inputBox.Visible = mode == (ViewMode)3;
		}

		protected override void OnLoad(EventArgs e)
		{
			Label label = new Label();
			label.AutoSize = true;
			label.Text = statusText;
			label.Click += Dismiss;
			panel.Controls.Add(label);
			panel.Controls.Add(inputBox);
			if (normalDcs != null)
			{
				for (int index = 0; index < normalDcs.Length - 1; index++)
					AddButton(DialogResult.OK).Text = (index + 1).ToString();
				CancelButton = AddButton(DialogResult.Cancel);
			}
			else
			{
				if (viewBounds.Right > viewBounds.Left)
					AcceptButton = AddButton(mode == ViewMode.Question ? DialogResult.Yes : DialogResult.OK);
				if (selectionBounds.Right > selectionBounds.Left)
					CancelButton = AddButton(mode == ViewMode.Question ? DialogResult.No : DialogResult.Cancel);
			}
			base.OnLoad(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			if (DialogResult == DialogResult.No || DialogResult == DialogResult.Cancel)
				MainForm2.Aborted = false;
			base.OnFormClosed(e);
		}

		private Button AddButton(DialogResult result)
		{
			Button button = new Button();
			button.Text = result.ToString();
			button.DialogResult = result;
			button.Click += delegate { clickCount++; };
			panel.Controls.Add(button);
			return button;
		}

		// A pop-up without buttons closes on a click.
		private void Dismiss(object sender, EventArgs e)
		{
			if (AcceptButton == null && CancelButton == null)
				DialogResult = DialogResult.OK;
		}
	}
}
