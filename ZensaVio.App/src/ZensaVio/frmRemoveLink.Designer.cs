using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZensaVio
{
	public partial class frmRemoveLink : Form
	{
		[AccessedThroughProperty("lblFile")]
		private System.Windows.Forms.Label _lblFile;
		[AccessedThroughProperty("txtFile")]
		private System.Windows.Forms.TextBox _txtFile;
		[AccessedThroughProperty("btnRemove")]
		private System.Windows.Forms.Button _btnRemove;
		[AccessedThroughProperty("panelFile")]
		private System.Windows.Forms.Panel _panelFile;
		[AccessedThroughProperty("panelHeader")]
		private System.Windows.Forms.Panel _panelHeader;
		[AccessedThroughProperty("ImageList1")]
		private System.Windows.Forms.ImageList _ImageList1;
		[AccessedThroughProperty("btnClose")]
		private System.Windows.Forms.Button _btnClose;
		[AccessedThroughProperty("panelFooter")]
		private System.Windows.Forms.Panel _panelFooter;
		[AccessedThroughProperty("lblHeader")]
		private System.Windows.Forms.Label _lblHeader;
		[AccessedThroughProperty("ToolTip")]
		private System.Windows.Forms.ToolTip _ToolTip;
		[AccessedThroughProperty("UsrLogo1")]
		private usrLogo _UsrLogo1;
		[AccessedThroughProperty("tvwGroups")]
		private System.Windows.Forms.TreeView _tvwGroups;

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

		internal virtual System.Windows.Forms.TextBox txtFile
		{
			get
			{
				return _txtFile;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_txtFile != null)
				{
				}
				_txtFile = value;
				if (_txtFile != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.TreeView tvwGroups
		{
			get
			{
				return _tvwGroups;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_tvwGroups != null)
				{
				}
				_tvwGroups = value;
				if (_tvwGroups != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.Panel panelHeader
		{
			get
			{
				return _panelHeader;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_panelHeader != null)
				{
				}
				_panelHeader = value;
				if (_panelHeader != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.Button btnClose
		{
			get
			{
				return _btnClose;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_btnClose != null)
				{
					_btnClose.Click -= btnClose_Click;
				}
				_btnClose = value;
				if (_btnClose != null)
				{
					_btnClose.Click += btnClose_Click;
				}
			}
		}
		internal virtual System.Windows.Forms.Panel panelFile
		{
			get
			{
				return _panelFile;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_panelFile != null)
				{
				}
				_panelFile = value;
				if (_panelFile != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.Label lblFile
		{
			get
			{
				return _lblFile;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_lblFile != null)
				{
				}
				_lblFile = value;
				if (_lblFile != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.Panel panelFooter
		{
			get
			{
				return _panelFooter;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_panelFooter != null)
				{
				}
				_panelFooter = value;
				if (_panelFooter != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.Button btnRemove
		{
			get
			{
				return _btnRemove;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_btnRemove != null)
				{
					_btnRemove.Click -= btnRemove_Click;
				}
				_btnRemove = value;
				if (_btnRemove != null)
				{
					_btnRemove.Click += btnRemove_Click;
				}
			}
		}
		internal virtual System.Windows.Forms.Label lblHeader
		{
			get
			{
				return _lblHeader;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_lblHeader != null)
				{
				}
				_lblHeader = value;
				if (_lblHeader != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.ToolTip ToolTip
		{
			get
			{
				return _ToolTip;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_ToolTip != null)
				{
				}
				_ToolTip = value;
				if (_ToolTip != null)
				{
				}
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
				if (_UsrLogo1 != null)
				{
				}
				_UsrLogo1 = value;
				if (_UsrLogo1 != null)
				{
				}
			}
		}
		internal virtual System.Windows.Forms.ImageList ImageList1
		{
			get
			{
				return _ImageList1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_ImageList1 != null)
				{
				}
				_ImageList1 = value;
				if (_ImageList1 != null)
				{
				}
			}
		}

		//NOTE: The following procedure is required by the Windows Form Designer
		//It can be modified using the Windows Form Designer.  
		//Do not modify it using the code editor.
		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmRemoveLink));
			this.panelHeader = new System.Windows.Forms.Panel();
			this.btnClose = new System.Windows.Forms.Button();
			this.lblHeader = new System.Windows.Forms.Label();
			this.panelFile = new System.Windows.Forms.Panel();
			this.lblFile = new System.Windows.Forms.Label();
			this.txtFile = new System.Windows.Forms.TextBox();
			this.panelFooter = new System.Windows.Forms.Panel();
			this.UsrLogo1 = new usrLogo();
			this.btnRemove = new System.Windows.Forms.Button();
			this.tvwGroups = new System.Windows.Forms.TreeView();
			this.ImageList1 = new System.Windows.Forms.ImageList(this.components);
			this.ToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.panelHeader.SuspendLayout();
			this.panelFile.SuspendLayout();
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
			this.panelHeader.TabIndex = 23;
			//
			//btnClose
			//
			this.btnClose.Anchor = AnchorStyles.Right;
			this.btnClose.BackColor = System.Drawing.SystemColors.Window;
			this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
			this.btnClose.Location = new System.Drawing.Point(376, 13);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(17, 16);
			this.btnClose.TabIndex = 20;
			this.btnClose.Text = "×";
			this.ToolTip.SetToolTip(this.btnClose, "Exit");
			//
			//lblHeader
			//
			this.lblHeader.AutoSize = true;
			this.lblHeader.BackColor = System.Drawing.Color.Transparent;
			this.lblHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
			this.lblHeader.ForeColor = System.Drawing.Color.White;
			this.lblHeader.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.lblHeader.Location = new System.Drawing.Point(8, 11);
			this.lblHeader.Name = "lblHeader";
			this.lblHeader.Size = new System.Drawing.Size(99, 20);
			this.lblHeader.TabIndex = 18;
			this.lblHeader.Text = "Remove Link";
			this.lblHeader.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			//panelFile
			//
			this.panelFile.BackColor = System.Drawing.Color.Transparent;
			this.panelFile.Controls.Add(this.lblFile);
			this.panelFile.Controls.Add(this.txtFile);
			this.panelFile.Location = new System.Drawing.Point(2, 48);
			this.panelFile.Name = "panelFile";
			this.panelFile.Size = new System.Drawing.Size(400, 52);
			this.panelFile.TabIndex = 24;
			//
			//lblFile
			//
			this.lblFile.AutoSize = true;
			this.lblFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
			this.lblFile.ForeColor = System.Drawing.SystemColors.ControlText;
			this.lblFile.Location = new System.Drawing.Point(16, 7);
			this.lblFile.Name = "lblFile";
			this.lblFile.Size = new System.Drawing.Size(25, 17);
			this.lblFile.TabIndex = 19;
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
			this.txtFile.Text = "";
			this.ToolTip.SetToolTip(this.txtFile, "Seleted File");
			//
			//panelFooter
			//
			this.panelFooter.BackColor = System.Drawing.Color.GhostWhite;
			this.panelFooter.BackgroundImage = (System.Drawing.Image)resources.GetObject("panelFooter.BackgroundImage");
			this.panelFooter.Controls.Add(this.UsrLogo1);
			this.panelFooter.Controls.Add(this.btnRemove);
			this.panelFooter.Location = new System.Drawing.Point(2, 293);
			this.panelFooter.Name = "panelFooter";
			this.panelFooter.Size = new System.Drawing.Size(400, 41);
			this.panelFooter.TabIndex = 25;
			//
			//UsrLogo1
			//
			this.UsrLogo1.BackgroundImage = (System.Drawing.Image)resources.GetObject("UsrLogo1.BackgroundImage");
			this.UsrLogo1.Location = new System.Drawing.Point(8, 6);
			this.UsrLogo1.Name = "UsrLogo1";
			this.UsrLogo1.Size = new System.Drawing.Size(96, 28);
			this.UsrLogo1.TabIndex = 6;
			//
			//btnRemove
			//
			this.btnRemove.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right);
			this.btnRemove.BackColor = System.Drawing.Color.Transparent;
			this.btnRemove.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnRemove.Location = new System.Drawing.Point(320, 8);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new System.Drawing.Size(72, 24);
			this.btnRemove.TabIndex = 4;
			this.btnRemove.Text = "&Remove";
			this.ToolTip.SetToolTip(this.btnRemove, "Remove");
			//
			//tvwGroups
			//
			this.tvwGroups.BackColor = System.Drawing.Color.White;
			this.tvwGroups.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.tvwGroups.CheckBoxes = true;
			this.tvwGroups.ImageList = this.ImageList1;
			this.tvwGroups.Location = new System.Drawing.Point(2, 100);
			this.tvwGroups.Name = "tvwGroups";
			this.tvwGroups.Size = new System.Drawing.Size(400, 192);
			this.tvwGroups.TabIndex = 26;
			this.ToolTip.SetToolTip(this.tvwGroups, "Groups");
			//
			//ImageList1
			//
			this.ImageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.ImageList1.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("ImageList1.ImageStream");
			this.ImageList1.TransparentColor = System.Drawing.Color.Transparent;
			//
			//frmRemoveLink
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.Black;
			this.BackgroundImage = (System.Drawing.Image)resources.GetObject("$this.BackgroundImage");
			this.ClientSize = new System.Drawing.Size(404, 336);
			this.Controls.Add(this.tvwGroups);
			this.Controls.Add(this.panelFooter);
			this.Controls.Add(this.panelFile);
			this.Controls.Add(this.panelHeader);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "frmRemoveLink";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Remove Link";
			this.panelHeader.ResumeLayout(false);
			this.panelFile.ResumeLayout(false);
			this.panelFooter.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
