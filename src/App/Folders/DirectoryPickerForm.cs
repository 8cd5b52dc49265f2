/*
 * Shows a modal-style folder picker that lists directories in a tree, loading each node's
 * subfolders only when it is selected, and returns the chosen path through GetSelectedPath. The
 * constructor builds the menu and image list, then RefreshTree rebuilds the tree from an unnamed
 * root node. Selecting a node, SetSelectedPath and RefreshTree all write the shared selectedPath
 * field, while the Open and Cancel menu items just set DialogResult. The optional New Folder
 * command creates a directory under the selected node and selects it.
 */
using FolderBrowser.Properties;
using Microsoft.VisualBasic;
using Resources2;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace App.Folders
{
    internal partial class DirectoryPickerForm : Form
    {
        private MainMenu mainMenu;
        private ImageList imageList;
        private TreeView treeView;
        private MenuItem openMenuItem;
        private MenuItem cancelMenuItem;
        private MenuItem menuMenuItem;
        private MenuItem newFolderMenuItem;
        /// <summary>
        /// Holds the last picked path: RefreshTree clears it, and OnTreeAfterSelect and
        /// SetSelectedPath overwrite it.
        /// </summary>
        private string selectedPath;
        /// <summary>
        /// New Folder starts disabled, so it stays hidden from use until a caller passes true to
        /// SetNewFolderEnabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            this.treeView = new TreeView();
            this.imageList = new ImageList();
            this.mainMenu = new MainMenu();
            this.openMenuItem = new MenuItem();
            this.menuMenuItem = new MenuItem();
            this.newFolderMenuItem = new MenuItem();
            this.cancelMenuItem = new MenuItem();
            this.treeView.ImageList = this.imageList;
            this.treeView.Location = new Point(8, 32);
            this.treeView.ShowRootLines = false;
            this.treeView.Size = new Size(152, 112);
            this.treeView.AfterSelect += new TreeViewEventHandler(this.OnTreeAfterSelect);
            this.imageList.ImageSize = new Size(16, 16);
            this.mainMenu.MenuItems.Add(this.openMenuItem);
            this.mainMenu.MenuItems.Add(this.menuMenuItem);
            this.openMenuItem.Text = StringTable.Text2(34068);
            this.openMenuItem.Click += new EventHandler(this.OnOpenClick);
            this.menuMenuItem.MenuItems.Add(this.newFolderMenuItem);
            this.menuMenuItem.MenuItems.Add(this.cancelMenuItem);
            this.menuMenuItem.Text = StringTable.Text2(34084);
            this.newFolderMenuItem.Enabled = false;
            this.newFolderMenuItem.Text = StringTable.Text2(34096);
            this.newFolderMenuItem.Click += new EventHandler(this.OnNewFolderClick);
            this.cancelMenuItem.Text = StringTable.Text2(34120);
            this.cancelMenuItem.Click += new EventHandler(this.OnCancelClick);
            this.ClientSize = new Size(150, 150);
            this.ControlBox = false;
            this.Controls.Add(this.treeView);
            this.MaximizeBox = false;
            this.Menu = this.mainMenu;
            this.MinimizeBox = false;
            this.Text = StringTable.Text2(34136);
            this.Resize += new EventHandler(this.OnFormResize);
        }
        /// <summary>
        /// InitializeComponent must run before the images are added because it creates imageList.
        /// The add order fixes the indices used elsewhere: 0 is the default for every node, 1 is
        /// the root, and 2 marks directories with the Temporary attribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DirectoryPickerForm()
        {
            Diagnostics2.AppConfig.Reset();
            PrepareForm(this);
            this.InitializeComponent();
            this.imageList.Images.Add(Resources.GetBitmapThird());
            this.imageList.Images.Add(Resources.GetBitmapSecond());
            this.imageList.Images.Add(Resources.GetBitmapFirst());
            this.treeView.ImageIndex = 0;
            this.treeView.SelectedImageIndex = 0;
            this.treeView.PathSeparator = StringTable.Text2(34174);
            this.RefreshTree();
        }
        internal static void PrepareForm(DirectoryPickerForm form)
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public string GetSelectedPath()
        {
            return this.selectedPath;
        }
        [SpecialName]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSelectedPath(string path)
        {
            // A path that does not exist leaves both the tree and selectedPath unchanged.
            if (!Directory.Exists(path))
            {
                return;
            }
            this.selectedPath = path;
            string[] segments = path.Split(new char[]
            {
                '\\'
            });
            TreeNode node = this.treeView.Nodes[0];
            // Walks down from the root one segment at a time, reloading each level's children
            // first. For example, "\\A\\B" splits into "", "A", "B". The empty segment is skipped,
            // then "A" and "B" are matched case-insensitively. If a segment has no match, the node
            // stays where it is, so the walk stops at the deepest match.
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                if (segment != "")
                {
                    this.LoadChildNodes(node);
                    foreach (TreeNode treeNode in node.Nodes)
                    {
                        if (treeNode.Text.ToLower() == segment.ToLower())
                        {
                            node = treeNode;
                            break;
                        }
                    }
                }
            }
            this.treeView.SelectedNode = node;
        }
        [SpecialName]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetNewFolderEnabled()
        {
            return this.newFolderMenuItem.Enabled;
        }
        [SpecialName]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNewFolderEnabled(bool value)
        {
            this.newFolderMenuItem.Enabled = value;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddRootNode()
        {
            this.treeView.BeginUpdate();
            // The root's empty text gives it an empty FullPath, which LoadChildNodes uses to
            // detect the root.
            TreeNode rootNode = this.treeView.Nodes.Add("");
            rootNode.ImageIndex = 1;
            rootNode.SelectedImageIndex = 1;
            this.treeView.EndUpdate();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadChildNodes(TreeNode parent)
        {
            this.treeView.BeginUpdate();
            string fullPath;
            if (parent.FullPath == "")
            {
                fullPath = StringTable.Text2(34180);
            }
            else
            {
                fullPath = parent.FullPath;
            }
            // Clearing first keeps repeated loads of the same node from adding duplicate children.
            parent.Nodes.Clear();
            string[] directories = Directory.GetDirectories(fullPath);
            Array.Sort<string>(directories);
            for (int j = 0; j < directories.Length; j++)
            {
                string directory = directories[j];
                TreeNode childNode = new TreeNode();
                // Keeps only the text after the last separator. If the separator is absent,
                // LastIndexOf gives -1 and the whole string is kept.
                childNode.Text = directory.Substring(directory.LastIndexOf(StringTable.Text2(34186)) + 1, directory.Length - directory.LastIndexOf(StringTable.Text2(34192)) - 1);
                DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                if ((directoryInfo.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary)
                {
                    childNode.ImageIndex = 2;
                    childNode.SelectedImageIndex = 2;
                }
                parent.Nodes.Add(childNode);
            }
            this.treeView.EndUpdate();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshTree()
        {
            // Resets the selection and reloads only the root's first level. Deeper levels load on
            // demand.
            this.selectedPath = "";
            this.treeView.Nodes.Clear();
            this.AddRootNode();
            this.LoadChildNodes(this.treeView.Nodes[0]);
            this.treeView.Nodes[0].Expand();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnFormResize(object sender, EventArgs e)
        {
            // Makes the tree fill the form's outer size, replacing the designer location and size.
            this.treeView.Bounds = new Rectangle(0, 0, this.Size.Width, this.Size.Height);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTreeAfterSelect(object sender, TreeViewEventArgs e)
        {
            // If the node's path is not an existing directory, selectedPath falls back to a fixed
            // table string.
            if (this.treeView.SelectedNode.FullPath != null && Directory.Exists(this.treeView.SelectedNode.FullPath))
            {
                this.selectedPath = this.treeView.SelectedNode.FullPath;
            }
            else
            {
                this.selectedPath = StringTable.Text2(34198);
            }
            // Children load only when the node has none. Nodes that are already filled are never
            // re-read, and empty directories are re-read on every selection.
            if (this.treeView.SelectedNode.Nodes.Count == 0)
            {
                this.LoadChildNodes(this.treeView.SelectedNode);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnOpenClick(object sender, EventArgs e)
        {
            // Setting DialogResult closes the form when it is shown with ShowDialog.
            this.DialogResult = DialogResult.OK;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCancelClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnNewFolderClick(object sender, EventArgs e)
        {
            // InputBox returns an empty string on cancel, so nothing is created in that case.
            string text = Interaction.InputBox(StringTable.Text2(34204), StringTable.Text2(34250), StringTable.Text2(34280), 0, 0);
            if (text != "")
            {
                try
                {
                    string folderPath = this.treeView.SelectedNode.FullPath + StringTable.Text2(34304) + text;
                    Directory.CreateDirectory(folderPath);
                    // The new node gets the default image 0. Selecting it fires OnTreeAfterSelect,
                    // which updates selectedPath.
                    TreeNode treeNode = this.treeView.SelectedNode.Nodes.Add(text);
                    this.treeView.SelectedNode = treeNode;
                }
                catch
                {
                    // Any failure while creating or adding the folder ends here with a warning
                    // box.
                    MessageBox.Show(StringTable.Text2(34310), StringTable.Text2(34356), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                }
            }
        }
    }
}
