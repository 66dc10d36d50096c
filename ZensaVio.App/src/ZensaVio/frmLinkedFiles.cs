/*
 * Shows, in a borderless Windows Forms window, which groups in the shared XML document contain the
 * file held in modMain.FILENAME, and lists those groups' files. On Load the form reads the XML
 * through modMain.LoadXML and checks LinkPresent. If the file is linked, it fills the file box and
 * runs LoadGroupFiles, which fills the left tree with group names and, for each match, adds a root
 * to the right tree that LoadFiles fills. Double-clicking a group rebuilds the right tree for that
 * group alone, and double-clicking a file node opens it through the shell. The close button and
 * the unlinked case both end the whole application.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.VisualBasic.CompilerServices;

namespace ZensaVio
{
    public class frmLinkedFiles : System.Windows.Forms.Form
    {
        /// <summary>
        /// Each control field is reached through the property of the same name, and those setters
        /// attach event handlers, so code should assign the property rather than the field.
        /// </summary>
        [AccessedThroughProperty("lblHeader")]
        private Label _lblHeader;
        [AccessedThroughProperty("lblLine")]
        private Label _lblLine;
        [AccessedThroughProperty("panelFooter")]
        private Panel _panelFooter;
        [AccessedThroughProperty("UsrLogo1")]
        private usrLogo _UsrLogo1;
        [AccessedThroughProperty("ToolTip")]
        private ToolTip _ToolTip;
        [AccessedThroughProperty("lblFile")]
        private Label _lblFile;
        [AccessedThroughProperty("tvwGroups")]
        private TreeView _tvwGroups;
        [AccessedThroughProperty("lblAllGroups")]
        private Label _lblAllGroups;
        [AccessedThroughProperty("panelFile")]
        private Panel _panelFile;
        [AccessedThroughProperty("btnClose")]
        private Button _btnClose;
        [AccessedThroughProperty("panelHeader")]
        private Panel _panelHeader;
        [AccessedThroughProperty("panelAllGroups")]
        private Panel _panelAllGroups;
        [AccessedThroughProperty("ImageList1")]
        private ImageList _ImageList1;
        [AccessedThroughProperty("txtFile")]
        private TextBox _txtFile;
        [AccessedThroughProperty("tvwFiles")]
        private TreeView _tvwFiles;
        /// <summary>
        /// Owns the ImageList and ToolTip, so that Dispose frees them with the form.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public frmLinkedFiles()
        {
            // Load is wired before the controls exist, but it only fires when the form is first
            // shown, after InitializeComponent has finished.
            Load += frmLinkedFiles_Load;
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components is not null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The setter removes DoubleClick from the old tree before adding it to the new one, so the
        /// handler follows whichever tree is assigned; assigning the same tree twice still leaves
        /// one subscription.
        /// </summary>
        internal virtual TreeView tvwGroups
        {
            get
            {
                return _tvwGroups;
            }

            // Synchronized locks on the form instance for the duration of the setter.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_tvwGroups is not null)
                {
                    _tvwGroups.DoubleClick -= tvwGroups_DoubleClick;
                }

                _tvwGroups = value;
                if (_tvwGroups is not null)
                {
                    _tvwGroups.DoubleClick += tvwGroups_DoubleClick;
                }
            }
        }

        internal virtual TreeView tvwFiles
        {
            get
            {
                return _tvwFiles;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_tvwFiles is not null)
                {
                    _tvwFiles.DoubleClick -= tvwFiles_DoubleClick;
                }

                _tvwFiles = value;
                if (_tvwFiles is not null)
                {
                    _tvwFiles.DoubleClick += tvwFiles_DoubleClick;
                }
            }
        }

        internal virtual TextBox txtFile
        {
            get
            {
                return _txtFile;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _txtFile = value;
            }
        }

        internal virtual ImageList ImageList1
        {
            get
            {
                return _ImageList1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ImageList1 = value;
            }
        }

        internal virtual Panel panelAllGroups
        {
            get
            {
                return _panelAllGroups;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _panelAllGroups = value;
            }
        }

        internal virtual Panel panelHeader
        {
            get
            {
                return _panelHeader;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _panelHeader = value;
            }
        }

        /// <summary>
        /// Like the tree properties, this setter moves the Click handler to whichever button is
        /// assigned.
        /// </summary>
        internal virtual Button btnClose
        {
            get
            {
                return _btnClose;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_btnClose is not null)
                {
                    _btnClose.Click -= btnClose_Click;
                }

                _btnClose = value;
                if (_btnClose is not null)
                {
                    _btnClose.Click += btnClose_Click;
                }
            }
        }

        internal virtual Panel panelFile
        {
            get
            {
                return _panelFile;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _panelFile = value;
            }
        }

        internal virtual Label lblAllGroups
        {
            get
            {
                return _lblAllGroups;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _lblAllGroups = value;
            }
        }

        internal virtual Label lblHeader
        {
            get
            {
                return _lblHeader;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _lblHeader = value;
            }
        }

        internal virtual Label lblFile
        {
            get
            {
                return _lblFile;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _lblFile = value;
            }
        }

        internal virtual ToolTip ToolTip
        {
            get
            {
                return _ToolTip;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ToolTip = value;
            }
        }

        internal virtual Panel panelFooter
        {
            get
            {
                return _panelFooter;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _panelFooter = value;
            }
        }

        internal virtual usrLogo UsrLogo1
        {
            get
            {
                return _UsrLogo1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _UsrLogo1 = value;
            }
        }

        internal virtual Label lblLine
        {
            get
            {
                return _lblLine;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _lblLine = value;
            }
        }

        /// <summary>
        /// The groups tree spans x 2 to 193 and the files tree starts at x 195; lblLine, 1 pixel
        /// wide at x 195, overlays that edge as a divider. Both trees share ImageList1, whose
        /// initial images come from resources and to which LoadFiles appends at run time. With
        /// FormBorderStyle.None, btnClose is the only close control in the layout.
        /// </summary>
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var resources = new System.Resources.ResourceManager(typeof(frmLinkedFiles));
            this.tvwGroups = new TreeView();
            this.ImageList1 = new ImageList(this.components);
            this.tvwFiles = new TreeView();
            this.txtFile = new TextBox();
            this.panelAllGroups = new Panel();
            this.lblAllGroups = new Label();
            this.panelHeader = new Panel();
            this.btnClose = new Button();
            this.lblHeader = new Label();
            this.panelFile = new Panel();
            this.lblFile = new Label();
            this.ToolTip = new ToolTip(this.components);
            this.panelFooter = new Panel();
            this.UsrLogo1 = new usrLogo();
            this.lblLine = new Label();
            this.panelAllGroups.SuspendLayout();
            this.panelHeader.SuspendLayout();
            this.panelFile.SuspendLayout();
            this.panelFooter.SuspendLayout();
            this.SuspendLayout();
            this.tvwGroups.BackColor = Color.White;
            this.tvwGroups.BorderStyle = BorderStyle.None;
            this.tvwGroups.ImageList = this.ImageList1;
            this.tvwGroups.Location = new Point(2, 100);
            this.tvwGroups.Name = "tvwGroups";
            this.tvwGroups.Size = new Size(192, 416);
            this.tvwGroups.TabIndex = 0;
            this.ImageList1.ImageSize = new Size(16, 16);
            this.ImageList1.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("ImageList1.ImageStream");
            this.ImageList1.TransparentColor = Color.Transparent;
            this.tvwFiles.BackColor = Color.White;
            this.tvwFiles.BorderStyle = BorderStyle.None;
            this.tvwFiles.ImageList = this.ImageList1;
            this.tvwFiles.Location = new Point(195, 100);
            this.tvwFiles.Name = "tvwFiles";
            this.tvwFiles.Size = new Size(598, 416);
            this.tvwFiles.TabIndex = 1;
            this.txtFile.BackColor = Color.White;
            this.txtFile.Location = new Point(53, 9);
            this.txtFile.Multiline = true;
            this.txtFile.Name = "txtFile";
            this.txtFile.ReadOnly = true;
            this.txtFile.ScrollBars = ScrollBars.Vertical;
            this.txtFile.Size = new Size(539, 34);
            this.txtFile.TabIndex = 10;
            this.txtFile.Text = "";
            this.ToolTip.SetToolTip(this.txtFile, "Selected File");
            this.panelAllGroups.BackColor = Color.Transparent;
            this.panelAllGroups.Controls.Add(this.lblAllGroups);
            this.panelAllGroups.Location = new Point(2, 48);
            this.panelAllGroups.Name = "panelAllGroups";
            this.panelAllGroups.Size = new Size(192, 52);
            this.panelAllGroups.TabIndex = 15;
            this.lblAllGroups.AutoSize = true;
            this.lblAllGroups.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.0f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lblAllGroups.ForeColor = SystemColors.ControlText;
            this.lblAllGroups.Location = new Point(16, 7);
            this.lblAllGroups.Name = "lblAllGroups";
            this.lblAllGroups.Size = new Size(62, 17);
            this.lblAllGroups.TabIndex = 18;
            this.lblAllGroups.Text = "All Groups";
            this.lblAllGroups.TextAlign = ContentAlignment.MiddleLeft;
            this.panelHeader.BackColor = Color.CornflowerBlue;
            this.panelHeader.BackgroundImage = (System.Drawing.Image)resources.GetObject("panelHeader.BackgroundImage");
            this.panelHeader.Controls.Add(this.btnClose);
            this.panelHeader.Controls.Add(this.lblHeader);
            this.panelHeader.Location = new Point(2, 2);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new Size(794, 44);
            this.panelHeader.TabIndex = 18;
            this.btnClose.Anchor = AnchorStyles.Right;
            this.btnClose.BackColor = SystemColors.Window;
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.btnClose.Location = new Point(768, 13);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(17, 16);
            this.btnClose.TabIndex = 20;
            this.btnClose.Text = "×";
            this.ToolTip.SetToolTip(this.btnClose, "Exit");
            this.lblHeader.AutoSize = true;
            this.lblHeader.BackColor = Color.Transparent;
            this.lblHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.lblHeader.ForeColor = Color.White;
            this.lblHeader.Location = new Point(8, 11);
            this.lblHeader.Name = "lblHeader";
            this.lblHeader.Size = new Size(92, 20);
            this.lblHeader.TabIndex = 18;
            this.lblHeader.Text = "Linked Files";
            this.lblHeader.TextAlign = ContentAlignment.MiddleLeft;
            this.panelFile.BackColor = Color.Transparent;
            this.panelFile.Controls.Add(this.lblFile);
            this.panelFile.Controls.Add(this.txtFile);
            this.panelFile.Location = new Point(195, 48);
            this.panelFile.Name = "panelFile";
            this.panelFile.Size = new Size(600, 52);
            this.panelFile.TabIndex = 19;
            this.lblFile.AutoSize = true;
            this.lblFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.0f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lblFile.ForeColor = SystemColors.ControlText;
            this.lblFile.Location = new Point(16, 7);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new Size(25, 17);
            this.lblFile.TabIndex = 19;
            this.lblFile.Text = "File";
            this.panelFooter.BackColor = Color.GhostWhite;
            this.panelFooter.BackgroundImage = (System.Drawing.Image)resources.GetObject("panelFooter.BackgroundImage");
            this.panelFooter.Controls.Add(this.UsrLogo1);
            this.panelFooter.Location = new Point(2, 517);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new Size(794, 41);
            this.panelFooter.TabIndex = 26;
            this.UsrLogo1.BackgroundImage = (System.Drawing.Image)resources.GetObject("UsrLogo1.BackgroundImage");
            this.UsrLogo1.Location = new Point(8, 6);
            this.UsrLogo1.Name = "UsrLogo1";
            this.UsrLogo1.Size = new Size(96, 28);
            this.UsrLogo1.TabIndex = 6;
            this.lblLine.Location = new Point(195, 100);
            this.lblLine.Name = "lblLine";
            this.lblLine.Size = new Size(1, 416);
            this.lblLine.TabIndex = 27;
            this.lblLine.Text = "Label1";
            this.AutoScaleBaseSize = new Size(5, 13);
            this.BackColor = Color.Black;
            this.BackgroundImage = (System.Drawing.Image)resources.GetObject("$this.BackgroundImage");
            this.ClientSize = new Size(797, 560);
            this.Controls.Add(this.lblLine);
            this.Controls.Add(this.panelFooter);
            this.Controls.Add(this.panelFile);
            this.Controls.Add(this.panelHeader);
            this.Controls.Add(this.panelAllGroups);
            this.Controls.Add(this.tvwFiles);
            this.Controls.Add(this.tvwGroups);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLinkedFiles";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Linked Files";
            this.panelAllGroups.ResumeLayout(false);
            this.panelHeader.ResumeLayout(false);
            this.panelFile.ResumeLayout(false);
            this.panelFooter.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void frmLinkedFiles_Load(object sender, EventArgs e)
        {
            try
            {
                // LoadXML must run first, because LinkPresent, LoadGroupFiles and LoadFiles all
                // read modMain.XMLDOC.
                modMain.LoadXML();
                if (LinkPresent())
                {
                    LoadControls();
                    LoadGroupFiles();
                }
                else
                {
                    // An unlinked file gets a message, and then EndApp ends the whole process, not
                    // just this form.
                    var msg = new frmMessage("File '" + modMain.FILENAME + "' is not linked with any Group");
                    msg.ShowDialog();
                    Close();
                    ProjectData.EndApp();
                }
            }
            catch (Exception ex)
            {
                // On an exception the message is shown and the form stays open with whatever was
                // loaded.
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
            ProjectData.EndApp();
        }

        private void tvwGroups_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // With no selected node this throws NullReferenceException, which is caught and
                // shown. The root's text is the group name, and LoadFiles matches on that text.
                var RootNode = new TreeNode(tvwGroups.SelectedNode.Text);
                // Clearing discards every root that LoadGroupFiles built, so only the chosen group
                // remains.
                tvwFiles.Nodes.Clear();
                tvwFiles.Nodes.Add(RootNode);
                LoadFiles(RootNode);
                RootNode.ExpandAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void tvwFiles_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // Only nodes made by LoadFiles carry the "FILE" tag; group roots have a null Tag
                // and are ignored. The false argument makes this a case-sensitive binary
                // comparison.
                if (ObjectType.ObjTst(tvwFiles.SelectedNode.Tag, "FILE", false) == 0)
                {
                    // The node text is the full path, so the shell opens the file with its
                    // associated program; a failure is shown through frmMessage.
                    System.Diagnostics.Process.Start(tvwFiles.SelectedNode.Text);
                }
            }
            catch (Exception ex)
            {
                var msg = new frmMessage(ex.Message);
                msg.ShowDialog();
            }
        }

        private void LoadControls()
        {
            try
            {
                txtFile.Text = modMain.FILENAME;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LoadGroupFiles()
        {
            string GroupName = null;
            try
            {
                Cursor = Cursors.WaitCursor;
                // A Group's children are scanned in document order, and GroupName persists between
                // children and across groups. For example, a group with GroupName "A" followed by
                // a File equal to FILENAME produces a right-hand root named "A".
                var Nds = modMain.XMLDOC.GetElementsByTagName("Group");
                tvwFiles.Nodes.Clear();
                foreach (System.Xml.XmlNode N in Nds)
                {
                    foreach (System.Xml.XmlNode CN in N.ChildNodes)
                    {
                        // This is the element's tag name, such as "GroupName" or "File", not a
                        // file path.
                        var xmlFileName = CN.Name;
                        if (Operators.CompareString(xmlFileName, "GroupName", false) == 0)
                        {
                            if (Operators.CompareString(CN.InnerText, "", false) != 0)
                            {
                                GroupName = CN.InnerText;
                                // tvwGroups is never cleared here, so calling this method twice
                                // would list each group twice; Load calls it once.
                                tvwGroups.Nodes.Add(GroupName);
                            }
                        }
                        else if (Operators.CompareString(xmlFileName, "File", false) == 0)
                        {
                            // This is a case-sensitive, whole-string match against the current
                            // file, so a path differing only in letter case does not count as a
                            // link.
                            if (Operators.CompareString(CN.InnerText, modMain.FILENAME, false) == 0)
                            {
                                var RootNode = new TreeNode(GroupName);
                                tvwFiles.Nodes.Add(RootNode);
                                LoadFiles(RootNode);
                                RootNode.ExpandAll();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void LoadFiles(TreeNode RootNode)
        {
            try
            {
                // Existing children are cleared so that a rebuilt group does not list its files
                // twice.
                RootNode.Nodes.Clear();
                var Nds = modMain.XMLDOC.GetElementsByTagName("Group");
                foreach (System.Xml.XmlNode N in Nds)
                {
                    // If a Group element has no GroupName child, the indexer returns null and the
                    // exception is caught below, which stops the scan of any later groups.
                    if (Operators.CompareString(N["GroupName"].InnerText, RootNode.Text, false) == 0)
                    {
                        foreach (System.Xml.XmlNode CN in N.ChildNodes)
                        {
                            var xmlFileName = CN.Name;
                            if (Operators.CompareString(xmlFileName, "File", false) == 0)
                            {
                                // Paths that no longer exist on disk are skipped silently, so a
                                // group can appear with no children.
                                if (System.IO.File.Exists(CN.InnerText))
                                {
                                    var SubNode = new TreeNode(CN.InnerText);
                                    // Every listed file appends one icon, and the node points at
                                    // the newest one. For example, with 3 images already present,
                                    // the first file added gets index 3 and the next gets 4. The
                                    // list grows on each rebuild because no images are ever
                                    // removed.
                                    ImageList1.Images.Add(modMain.GetIconFileType(CN.InnerText));
                                    SubNode.ImageIndex = ImageList1.Images.Count - 1;
                                    SubNode.SelectedImageIndex = ImageList1.Images.Count - 1;
                                    // This tag is what tvwFiles_DoubleClick checks before opening
                                    // a node.
                                    SubNode.Tag = "FILE";
                                    RootNode.Nodes.Add(SubNode);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true when any child of any Group, whatever its element name, has inner text
        /// equal to FILENAME. That includes a GroupName child that happens to match.
        /// </summary>
        private bool LinkPresent()
        {
            try
            {
                var Nds = modMain.XMLDOC.GetElementsByTagName("Group");
                foreach (System.Xml.XmlNode Nd in Nds)
                {
                    foreach (System.Xml.XmlNode N in Nd.ChildNodes)
                    {
                        if (Operators.CompareString(N.InnerText, modMain.FILENAME, false) == 0)
                            return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After showing the error it reports no link, so Load then shows the unlinked
                // message and ends the application.
                return false;
            }
        }
    }
}
