using System;
using System.Reflection;
using System.Windows.Forms;
using Dialogs;
using Xunit;

namespace App.Tests
{
    // App.MainForm is the contacts window's pop-up; its answer reaches MainForm2.ShowPopup
    // through MainForm2.Aborted, which starts true.
    public class PopupTests
    {
        static MainForm Popup(MainForm.ViewMode mode)
        {
            NativeGdi.UShortPair inputPos = new NativeGdi.UShortPair(0, 0);
            NativeGdi.NativeSize inputSize = new NativeGdi.NativeSize(0, 0);
            IntPtr[] normalDcs = null, pressedDcs = null;
            MainForm2.Aborted = true;
            return new MainForm(false, mode, "_1", ref inputPos, ref inputSize, ref normalDcs, ref pressedDcs) { statusText = "_2" };
        }

        [Fact]
        public void QuestionAnsweredNoClearsAborted()
        {
            using (MainForm form = Popup(MainForm.ViewMode.Question))
            {
                form.viewBounds = new NativeMethods.BoundsRect(10, 100, 60, 120);
                form.selectionBounds = new NativeMethods.BoundsRect(70, 100, 120, 120);
                int clicks = MainForm.clickCount;
                form.Shown += delegate { form.CancelButton.PerformClick(); };
                Assert.Equal(DialogResult.No, form.ShowDialog());
                Assert.Equal(clicks + 1, MainForm.clickCount);
            }
            Assert.False(MainForm2.Aborted);
        }

        // A warning's only button and a click on a pop-up without buttons both leave Aborted set.
        [Fact]
        public void WarningOkAndButtonlessClickKeepAborted()
        {
            using (MainForm form = Popup(MainForm.ViewMode.Warning))
            {
                form.viewBounds = new NativeMethods.BoundsRect(10, 100, 60, 120);
                form.Shown += delegate { form.AcceptButton.PerformClick(); };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.Null(form.CancelButton);
            }
            Assert.True(MainForm2.Aborted);
            using (MainForm form = Popup(MainForm.ViewMode.List))
            {
                // A click on the text, as the label raises it.
                form.Shown += delegate { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Controls[0].Controls[0], new object[] { EventArgs.Empty }); };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
            }
            Assert.True(MainForm2.Aborted);
        }
    }
}
