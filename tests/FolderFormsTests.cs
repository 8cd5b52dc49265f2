using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Folders;
using Xunit;

namespace App.Tests
{
    // The folder forms on a temp folder, driven through their menus by a timer as a user would.
    // The picker lists the root Text2(34180) relative to the working folder, and FolderBrowserForm
    // makes one, so the working folder is the temp folder with a "_34180" in it.
    [Collection("Message boxes")]
    public class FolderFormsTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "folderforms-" + Guid.NewGuid().ToString("N"));
        readonly string files, before = Environment.CurrentDirectory;
        readonly List<string> captions = new List<string>();

        public FolderFormsTests()
        {
            files = Directory.CreateDirectory(Path.Combine(dir, "files")).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "_34180"));
            Environment.CurrentDirectory = dir;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = before;
            Directory.Delete(dir, true);
        }

        // Shows a dialog and plays one step per timer tick on the topmost open form; a form still
        // open after the steps is closed, so a wrong turn fails instead of hanging. Steps are posted
        // (a timer does not tick again while its own handler waits in a nested dialog).
        DialogResult Show(Func<DialogResult> show, params Action<Form>[] steps)
        {
            Queue<Action<Form>> queue = new Queue<Action<Form>>(steps);
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    Form top = Application.OpenForms[Application.OpenForms.Count - 1];
                    if (queue.Count > 0) { Action<Form> step = queue.Dequeue(); top.BeginInvoke((Action)(() => step(top))); } else top.Close();
                };
                timer.Start();
                return show();
            }
        }

        static string[] Rows(Form form)
        {
            return form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }

        void Touch(params string[] names)
        {
            foreach (string name in names) File.WriteAllText(Path.Combine(files, name), "");
        }

        [Fact]
        public void DocumentDialogListsTheFolderAndReturnsTheChosenFile()
        {
            Touch("_33834", "a.txt");
            using (DocumentDialog dialog = new DocumentDialog())
            {
                dialog.InitialDirectory = files;
                string[] rows = null;
                DialogResult result = Show(dialog.ShowDialog, form =>
                {
                    rows = Rows(form);
                    form.Controls.OfType<ListView>().Single().Items[0].Selected = true;
                    form.Menu.MenuItems[0].PerformClick();
                });
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(new[] { "_33834" }, rows);
                Assert.Equal(Path.Combine(files, "_33834"), dialog.FileName);
            }
        }

        [Fact]
        public void PatternGroupsListPerPatternSortedWithoutHiddenFiles()
        {
            Touch("b.txt", "a.txt", "c.log", ".h.txt", "x.bin");
            using (FolderBrowserForm form = new FolderBrowserForm())
            {
                form.FolderPath = files;
                form.Filter = "Text|*.txt;*.log;a.*|All|*";
                Assert.Equal(new[] { "a.txt", "b.txt", "c.log", "a.txt" }, Rows(form));
                form.SelectedIndex = 2;
                Assert.Equal(new[] { "a.txt", "b.txt", "c.log", "x.bin" }, Rows(form));
                Assert.Throws<ArgumentOutOfRangeException>(() => form.SelectedIndex = 3);
                // A new list without the current group goes back to the first; no groups list nothing.
                form.Filter = "Log|*.log";
                Assert.Equal(1, form.SelectedIndex);
                Assert.Equal(new[] { "c.log" }, Rows(form));
                form.Filter = "";
                Assert.Empty(Rows(form));
            }
        }

        [Fact]
        public void EmptyFolderDisablesSelectAndCancelKeepsTheFileName()
        {
            using (DocumentDialog dialog = new DocumentDialog())
            {
                dialog.InitialDirectory = files;
                dialog.FileName = "kept";
                bool selectEnabled = true;
                DialogResult result = Show(dialog.ShowDialog,
                    form => { selectEnabled = form.Menu.MenuItems[0].Enabled; form.Menu.MenuItems[0].PerformClick(); },
                    form => form.Menu.MenuItems[1].MenuItems[0].PerformClick());
                Assert.False(selectEnabled);
                Assert.Equal(DialogResult.Cancel, result);
                Assert.Equal("kept", dialog.FileName);
            }
        }

        // With the hidden strings as placeholders the new folder's node path (separator Text2(34174))
        // differs from the folder made (separator Text2(34304)), so reading its children fails and
        // the code's own message Text2(34310/34356) follows; the folder is made all the same.
        [Fact]
        public void PickerListsFoldersAndMakesANewFolderThroughTheInputBox()
        {
            Directory.CreateDirectory(Path.Combine("_34180", "B"));
            Directory.CreateDirectory(Path.Combine("_34180", "A"));
            using (FolderDialog helper = new FolderDialog())
            {
                helper.ShowNewFolderButton = true;
                TreeView tree = null;
                string[] folders = null;
                DialogResult result = Show(helper.ShowDialog,
                    picker =>
                    {
                        tree = picker.Controls.OfType<TreeView>().Single();
                        folders = tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                        tree.SelectedNode = tree.Nodes[0];
                        picker.Menu.MenuItems[1].MenuItems[0].PerformClick();
                    },
                    input =>
                    {
                        captions.Add(input.Text);
                        input.Controls.OfType<TextBox>().Single().Text = "New";
                        input.AcceptButton.PerformClick();
                    },
                    box => { captions.Add(box.Text); box.Close(); },
                    picker => picker.Menu.MenuItems[0].PerformClick());
                Assert.Equal(DialogResult.OK, result);
                Assert.Equal(new[] { Path.Combine("_34180", "A"), Path.Combine("_34180", "B") }, folders);
                Assert.Equal(new[] { "_34250", "_34356" }, captions);
                Assert.True(Directory.Exists(Path.Combine(dir, "_34304New")));
                Assert.Equal("New", tree.Nodes[0].Nodes[2].Text);
                Assert.Equal("_34198", helper.SelectedPath);
            }
        }

        [Fact]
        public void PickerOnAnEmptyRootCancelsTheInputBoxAndTheDialog()
        {
            using (FolderDialog helper = new FolderDialog())
            {
                helper.ShowNewFolderButton = true;
                int folders = -1;
                DialogResult result = Show(helper.ShowDialog,
                    picker =>
                    {
                        TreeView tree = picker.Controls.OfType<TreeView>().Single();
                        folders = tree.Nodes[0].Nodes.Count;
                        tree.SelectedNode = tree.Nodes[0];
                        picker.Menu.MenuItems[1].MenuItems[0].PerformClick();
                    },
                    input => input.CancelButton.PerformClick(),
                    picker => picker.Menu.MenuItems[1].MenuItems[1].PerformClick());
                Assert.Equal(DialogResult.Cancel, result);
                Assert.Equal(0, folders);
                Assert.Equal(new[] { "_34180", "files" }, Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
        }
    }
}
