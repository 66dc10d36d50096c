using System.Diagnostics;
using System.Windows.Forms;

namespace ZensaVio
{
	public partial class frmLink : Form
	{
		internal System.Windows.Forms.Panel panelHeader;
		internal System.Windows.Forms.Button btnClose;
		internal System.Windows.Forms.Label lblHeader;
		internal System.Windows.Forms.Panel panelFile;
		internal System.Windows.Forms.Label lblFile;
		internal System.Windows.Forms.TextBox txtFile;
		internal System.Windows.Forms.TreeView tvwGroups;
		internal System.Windows.Forms.Panel panelGroup;
		internal System.Windows.Forms.Label lblGroup;
		internal System.Windows.Forms.TextBox txtGroup;
		internal System.Windows.Forms.Panel panelFooter;
		internal usrLogo UsrLogo1;
		internal System.Windows.Forms.Button btnAdd;
		internal System.Windows.Forms.ToolTip ToolTip;

		//Form overrides dispose to clean up the component list.
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		//Required by the Windows Form Designer
		private System.ComponentModel.IContainer components;

		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmLink));
			this.panelHeader = new System.Windows.Forms.Panel();
			this.btnClose = new System.Windows.Forms.Button();
			this.lblHeader = new System.Windows.Forms.Label();
			this.panelFile = new System.Windows.Forms.Panel();
			this.lblFile = new System.Windows.Forms.Label();
			this.txtFile = new System.Windows.Forms.TextBox();
			this.tvwGroups = new System.Windows.Forms.TreeView();
			this.panelGroup = new System.Windows.Forms.Panel();
			this.lblGroup = new System.Windows.Forms.Label();
			this.txtGroup = new System.Windows.Forms.TextBox();
			this.panelFooter = new System.Windows.Forms.Panel();
			this.UsrLogo1 = new usrLogo();
			this.btnAdd = new System.Windows.Forms.Button();
			this.ToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.panelHeader.SuspendLayout();
			this.panelFile.SuspendLayout();
			this.panelGroup.SuspendLayout();
			this.panelFooter.SuspendLayout();
			this.SuspendLayout();
			//
			//panelHeader
			//
			this.panelHeader.BackColor = System.Drawing.Color.CornflowerBlue;
			this.panelHeader.BackgroundImage = (System.Drawing.Image)resources.GetObject("panelHeader.BackgroundImage");
			this.panelHeader.Controls.Add(this.btnClose);
			this.panelHeader.Controls.Add(this.lblHeader);
			this.panelHeader.Location = new System.Drawing.Point(2, 2);
			this.panelHeader.Name = "panelHeader";
			this.panelHeader.Size = new System.Drawing.Size(400, 44);
			//
			//btnClose
			//
			this.btnClose.Anchor = AnchorStyles.Right;
			this.btnClose.BackColor = System.Drawing.SystemColors.Window;
			this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)0);
			this.btnClose.Location = new System.Drawing.Point(376, 13);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(17, 16);
			this.btnClose.TabIndex = 20;
			this.btnClose.Text = "×";
			this.ToolTip.SetToolTip(this.btnClose, "Exit");
			this.btnClose.Click += this.btnClose_Click;
			//
			//lblHeader
			//
			this.lblHeader.AutoSize = true;
			this.lblHeader.BackColor = System.Drawing.Color.Transparent;
			this.lblHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)0);
			this.lblHeader.ForeColor = System.Drawing.Color.White;
			this.lblHeader.Location = new System.Drawing.Point(8, 11);
			this.lblHeader.Name = "lblHeader";
			this.lblHeader.Size = new System.Drawing.Size(72, 20);
			this.lblHeader.Text = "Add Link";
			//
			//panelFile
			//
			this.panelFile.BackColor = System.Drawing.Color.Transparent;
			this.panelFile.Controls.Add(this.lblFile);
			this.panelFile.Controls.Add(this.txtFile);
			this.panelFile.Location = new System.Drawing.Point(2, 48);
			this.panelFile.Name = "panelFile";
			this.panelFile.Size = new System.Drawing.Size(400, 52);
			//
			//lblFile
			//
			this.lblFile.AutoSize = true;
			this.lblFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
			this.lblFile.Location = new System.Drawing.Point(16, 7);
			this.lblFile.Name = "lblFile";
			this.lblFile.Size = new System.Drawing.Size(25, 17);
			this.lblFile.Text = "File";
			//
			//txtFile
			//
			this.txtFile.BackColor = System.Drawing.Color.White;
			this.txtFile.Location = new System.Drawing.Point(53, 9);
			this.txtFile.Multiline = true;
			this.txtFile.Name = "txtFile";
			this.txtFile.ReadOnly = true;
			this.txtFile.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtFile.Size = new System.Drawing.Size(339, 34);
			this.txtFile.TabIndex = 10;
			this.ToolTip.SetToolTip(this.txtFile, "Selected File");
			//
			//tvwGroups
			//
			this.tvwGroups.BackColor = System.Drawing.Color.White;
			this.tvwGroups.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tvwGroups.CheckBoxes = true;
			this.tvwGroups.Location = new System.Drawing.Point(2, 100);
			this.tvwGroups.Name = "tvwGroups";
			this.tvwGroups.Size = new System.Drawing.Size(400, 150);
			this.tvwGroups.TabIndex = 1;
			this.ToolTip.SetToolTip(this.tvwGroups, "Groups");
			//
			//panelGroup
			//
			this.panelGroup.BackColor = System.Drawing.Color.Transparent;
			this.panelGroup.Controls.Add(this.lblGroup);
			this.panelGroup.Controls.Add(this.txtGroup);
			this.panelGroup.Location = new System.Drawing.Point(2, 251);
			this.panelGroup.Name = "panelGroup";
			this.panelGroup.Size = new System.Drawing.Size(400, 41);
			//
			//lblGroup
			//
			this.lblGroup.AutoSize = true;
			this.lblGroup.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
			this.lblGroup.Location = new System.Drawing.Point(16, 12);
			this.lblGroup.Name = "lblGroup";
			this.lblGroup.Size = new System.Drawing.Size(70, 17);
			this.lblGroup.Text = "New Group";
			//
			//txtGroup
			//
			this.txtGroup.Location = new System.Drawing.Point(96, 10);
			this.txtGroup.Name = "txtGroup";
			this.txtGroup.Size = new System.Drawing.Size(296, 20);
			this.txtGroup.TabIndex = 2;
			this.ToolTip.SetToolTip(this.txtGroup, "New Group");
			//
			//panelFooter
			//
			this.panelFooter.BackColor = System.Drawing.Color.GhostWhite;
			this.panelFooter.BackgroundImage = (System.Drawing.Image)resources.GetObject("panelFooter.BackgroundImage");
			this.panelFooter.Controls.Add(this.UsrLogo1);
			this.panelFooter.Controls.Add(this.btnAdd);
			this.panelFooter.Location = new System.Drawing.Point(2, 293);
			this.panelFooter.Name = "panelFooter";
			this.panelFooter.Size = new System.Drawing.Size(400, 41);
			//
			//UsrLogo1
			//
			this.UsrLogo1.BackgroundImage = (System.Drawing.Image)resources.GetObject("UsrLogo1.BackgroundImage");
			this.UsrLogo1.Location = new System.Drawing.Point(8, 6);
			this.UsrLogo1.Name = "UsrLogo1";
			this.UsrLogo1.Size = new System.Drawing.Size(96, 28);
			//
			//btnAdd
			//
			this.btnAdd.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right);
			this.btnAdd.BackColor = System.Drawing.Color.Transparent;
			this.btnAdd.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnAdd.Location = new System.Drawing.Point(320, 8);
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.Size = new System.Drawing.Size(72, 24);
			this.btnAdd.TabIndex = 4;
			this.btnAdd.Text = "&Add";
			this.ToolTip.SetToolTip(this.btnAdd, "Add");
			this.btnAdd.Click += this.btnAdd_Click;
			//
			//frmLink
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Black;
			this.BackgroundImage = (System.Drawing.Image)resources.GetObject("$this.BackgroundImage");
			this.ClientSize = new System.Drawing.Size(404, 336);
			this.Controls.Add(this.tvwGroups);
			this.Controls.Add(this.panelGroup);
			this.Controls.Add(this.panelFooter);
			this.Controls.Add(this.panelFile);
			this.Controls.Add(this.panelHeader);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "frmLink";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Add Link";
			this.panelHeader.ResumeLayout(false);
			this.panelFile.ResumeLayout(false);
			this.panelGroup.ResumeLayout(false);
			this.panelFooter.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
