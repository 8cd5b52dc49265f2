using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Diagnostics2;
using Resources2;

namespace App.Folders
{
    partial class FolderBrowserForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.ListView listView1;
        private string filter;

        private string[] filterParts;

        private int filterIndex;

        private string folderPath;
        private string filePath;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;

        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem menuItem4;
        private FolderDialog folderDialog;

        public FolderBrowserForm()
        {
            AppConfig.Reset();
            filter = StringTable.Text2(33782);
            filterParts = new string[] { StringTable.Text2(33812), StringTable.Text2(33834) };
            // Group numbers count from 1, so this starts on the first name,patterns pair.
            filterIndex = 1;
            folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            filePath = "";
            // PrepareForm runs before the designer code, on the form before its controls are
            // created.
            PrepareForm(this);
            InitializeComponent();
            folderDialog = new FolderDialog();
        }

        internal static void PrepareForm(FolderBrowserForm form)
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The helper is released before the base dispose, and regardless of the disposing
            // flag.
            folderDialog.Release();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.listView1.Columns.Add(this.columnHeader1);
            this.listView1.Columns.Add(this.columnHeader2);
            this.listView1.FullRowSelect = true;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listView1.Location = new System.Drawing.Point(16, 40);
            this.listView1.Size = new System.Drawing.Size(176, 200);
            this.listView1.View = System.Windows.Forms.View.SmallIcon;
            this.listView1.ItemActivate += new System.EventHandler(this.listView1_ItemActivate);
            this.columnHeader1.Text = StringTable.Text2(33844);
            this.columnHeader1.Width = 160;
            this.columnHeader2.Text = StringTable.Text2(33856);
            this.columnHeader2.Width = 1;
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            this.menuItem1.Text = StringTable.Text2(33868);
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            this.menuItem2.MenuItems.Add(this.menuItem3);
            this.menuItem2.MenuItems.Add(this.menuItem4);
            this.menuItem2.Text = StringTable.Text2(33884);
            this.menuItem4.Text = StringTable.Text2(33896);
            this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
            this.menuItem3.Text = StringTable.Text2(33926);
            this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
            this.ClientSize = new System.Drawing.Size(218, 315);
            this.ControlBox = false;
            this.Controls.Add(this.listView1);
            this.MaximizeBox = false;
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Text = StringTable.Text2(33942);
            this.Resize += new System.EventHandler(this.SelectionMenu_Resized);
        }

        #endregion

        /// <summary>
        /// The full path of the chosen file.
        /// </summary>
        public string SelectedPath
        {
            get { return this.filePath; }
        }

        /// <summary>
        /// The pattern groups, separated by '|', as pairs of name and patterns.
        /// </summary>
        public string Filter
        {
            get { return this.filter; }
            set
            {
                this.filter = value;
                ArrayList entries = new ArrayList();
                // Each '|' separated piece becomes one entry, names and patterns alternating. An
                // empty string still yields one entry, which makes zero groups.
                string[] parts = this.filter.Split('|');
                for (int i = 0; i < parts.Length; i++)
                {
                    entries.Add(parts[i]);
                }
                this.filterParts = (string[])entries.ToArray(typeof(string));
                // The current group number is kept while the new list has that group; otherwise
                // the first group is selected.
                if (this.filterIndex > this.filterParts.Length / 2)
                {
                    this.filterIndex = 1;
                }
                this.LoadFiles();
            }
        }

        /// <summary>
        /// Switch the pattern group, counted from 1
        /// </summary>
        public int SelectedIndex
        {
            get { return this.filterIndex; }
            set
            {
                // Only as many groups as there are complete pairs are valid; with five entries
                // Length/2 is 2, so only 1 and 2 are accepted.
                if (!(value <= filterParts.Length / 2 & value > 0))
                {
                    throw new System.ArgumentOutOfRangeException(StringTable.Text2(33954));
                }
                this.filterIndex = value;
                this.LoadFiles();
            }
        }

        /// <summary>
        /// The folder whose files are listed
        /// </summary>
        public string FolderPath
        {
            get { return this.folderPath; }
            set
            {
                // A folder that does not exist is replaced by the string table entry rather than
                // rejected, and the list is reloaded either way.
                if (!Directory.Exists(value))
                {
                    this.folderPath = StringTable.Text2(34062);
                    this.LoadFiles();
                }
                else
                {
                    this.folderPath = value;
                    this.LoadFiles();
                }
            }
        }

        internal void LoadFiles()
        {
            Cursor.Current = Cursors.WaitCursor;
            this.listView1.Items.Clear();
            this.listView1.BeginUpdate();

            // Pattern groups are stored as name,patterns pairs, so group N (counted from 1) has
            // its patterns at index N*2-1. Example: with four entries, group 2 reads index 3. An
            // odd-length list leaves the last name without patterns, and a list without a pair
            // lists nothing.
            string patterns = filterIndex * 2 - 1 < filterParts.Length ? filterParts[filterIndex * 2 - 1] : "";
            // Each ';' separated pattern is searched and sorted on its own, so the list is grouped
            // by pattern rather than sorted as a whole, and a file matching two patterns is listed
            // twice.
            string[] patternList = patterns.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < patternList.Length; i++)
            {
                string[] files = Directory.GetFiles(this.folderPath, patternList[i]);
                Array.Sort<string>(files);

                for (int j = 0; j < files.Length; j++)
                {
                    FileInfo info = new FileInfo(files[j]);
                    // make sure this is not a hidden file
                    if ((info.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        continue;
                    }
                    // The second column holds the full path at width 1, so it stays out of sight
                    // while the selection handlers read it back as the result.
                    ListViewItem item = new ListViewItem(new String[] { info.Name, info.FullName });
                    this.listView1.Items.Add(item);
                }
            }
            //Need at least one entry
            if (this.listView1.Items.Count == 0)
            {
                this.menuItem1.Enabled = false;
            }
            else
            {
                this.menuItem1.Enabled = true;
            }
            this.listView1.EndUpdate();
            this.listView1.Focus();
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Form Resized Event
        /// Resize Event to require the listview resizing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectionMenu_Resized(object sender, System.EventArgs e)
        {
            // The list is stretched to cover the form's client area, replacing the fixed designer
            // position and size.
            this.listView1.Bounds = new System.Drawing.Rectangle(0, 0, this.ClientSize.Width, this.ClientSize.Height);
        }

        /// <summary>
        /// Exit Menu Event -Select
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItem1_Click(object sender, System.EventArgs e)
        {
            // The result is set only when exactly one row is selected; otherwise the click does
            // nothing and the dialog stays open.
            if (listView1.SelectedIndices.Count == 1)
            {
                filePath = this.listView1.Items[this.listView1.SelectedIndices[0]].SubItems[1].Text;
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Click on the icon
        /// </summary>
        private void listView1_ItemActivate(object sender, System.EventArgs e)
        {
            if (listView1.SelectedIndices.Count == 1)
            {
                filePath = this.listView1.Items[this.listView1.SelectedIndices[0]].SubItems[1].Text;
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Lets the user choose another folder and lists its files
        /// </summary>
        /// <returns></returns>
        public DialogResult ConfirmSelection()
        {
            folderDialog.SetFolder(this.FolderPath);
            folderDialog.SetTitle(this.Text);

            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                // Setting FolderPath already reloads the list, so the next call lists the same
                // folder a second time.
                this.FolderPath = folderDialog.GetFolder();
                this.LoadFiles();
                return DialogResult.OK;
            }
            else
            {
                return DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Menu Event -Browse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItem4_Click(object sender, System.EventArgs e)
        {
            this.ConfirmSelection();
        }

        /// <summary>
        /// Exit Menu Event -Cancel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuItem3_Click(object sender, System.EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
