using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace ZensaVio
{
	public class usrLogo : System.Windows.Forms.UserControl
	{
		public usrLogo()
		{

			// This call is required by the Windows Form Designer.
			InitializeComponent();

		}

		/// <summary>
		/// The designer container is released only on an explicit Dispose, not during finalization.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}

			base.Dispose(disposing);
		}

		// Windows Form Designer

		private System.ComponentModel.IContainer components;

		// Component Designer variables
		internal virtual Label lblName { get { return _lblName; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] set
			{
				if (_lblName != null)
				{
				}

				_lblName = value;
				if (_lblName != null)
				{
				}
			}
		}

		private Label _lblName;

		internal virtual Label lblCopyRight { get { return _lblCopyRight; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] set
			{
				if (_lblCopyRight != null)
				{
				}

				_lblCopyRight = value;
				if (_lblCopyRight != null)
				{
				}
			}
		}

		private Label _lblCopyRight;

		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(usrLogo));
			lblName = new System.Windows.Forms.Label();
			lblCopyRight = new System.Windows.Forms.Label();
			SuspendLayout();
			// 
			// lblName
			// 
			lblName.AutoSize = true;
			lblName.BackColor = System.Drawing.Color.Transparent;
			lblName.Font = new System.Drawing.Font("Monotype Corsiva", 14.25f, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblName.Location = new System.Drawing.Point(0, 0);
			lblName.Name = "lblName";
			lblName.Size = new System.Drawing.Size(82, 25);
			lblName.TabIndex = 7;
			lblName.Text = "ZensaVio";
			// 
			// lblCopyRight
			// 
			lblCopyRight.AutoSize = true;
			lblCopyRight.BackColor = System.Drawing.Color.Transparent;
			lblCopyRight.Location = new System.Drawing.Point(82, 0);
			lblCopyRight.Name = "lblCopyRight";
			lblCopyRight.Size = new System.Drawing.Size(13, 16);
			lblCopyRight.TabIndex = 8;
			lblCopyRight.Text = "©";
			// 
			// usrLogo
			// 
			BackgroundImage = (System.Drawing.Image)(resources.GetObject("$this.BackgroundImage"));
			Controls.Add(lblName);
			Controls.Add(lblCopyRight);
			Name = "usrLogo";
			Size = new System.Drawing.Size(96, 32);
			ResumeLayout(false);
		}
	}
}
