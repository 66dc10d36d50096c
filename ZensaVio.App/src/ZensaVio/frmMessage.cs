/*
 * Builds a borderless dialog that shows the constructor's text; OK carries DialogResult.OK and is
 * the accept button, so a click or Enter closes a ShowDialog call.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZensaVio
{
	/// <summary>
	/// The program's own message box: the text it is given and an OK button that closes it, in the
	/// borderless chrome of the other forms.
	/// </summary>
	public class frmMessage : System.Windows.Forms.Form
	{
		internal System.Windows.Forms.Panel panelMessage;
		internal System.Windows.Forms.Label lblMessage;
		internal System.Windows.Forms.Button btnOK;

		public frmMessage(string message)
		{
			this.InitializeComponent();
			// Set after InitializeComponent, because lblMessage is null until that call creates
			// it.
			this.lblMessage.Text = message;
		}

		private void InitializeComponent()
		{
			this.panelMessage = new System.Windows.Forms.Panel();
			this.lblMessage = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.panelMessage.SuspendLayout();
			this.SuspendLayout();
			//
			//panelMessage
			//
			this.panelMessage.BackColor = System.Drawing.Color.GhostWhite;
			this.panelMessage.Controls.Add(this.lblMessage);
			this.panelMessage.Controls.Add(this.btnOK);
			this.panelMessage.Location = new System.Drawing.Point(2, 2);
			this.panelMessage.Name = "panelMessage";
			this.panelMessage.Size = new System.Drawing.Size(400, 132);
			//
			//lblMessage
			//
			this.lblMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
			this.lblMessage.Location = new System.Drawing.Point(16, 12);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(376, 80);
			//
			//btnOK
			//
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnOK.Location = new System.Drawing.Point(320, 100);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(72, 24);
			this.btnOK.Text = "&OK";
			//
			//frmMessage
			//
			this.AcceptButton = this.btnOK;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(404, 136);
			this.Controls.Add(this.panelMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "frmMessage";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ZensaVio";
			this.panelMessage.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
