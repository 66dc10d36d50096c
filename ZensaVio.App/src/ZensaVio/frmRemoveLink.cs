/*
 * Lets the user detach the file named in modMain.FILENAME from groups listed in the shared XML
 * document modMain.XMLDOC. On load the document is re-read, and the file name and the groups whose
 * File entries match it are shown; a tree node's text is the group name. Remove deletes the
 * matching File elements of the ticked groups, saves the document, re-reads it and rebuilds the
 * tree. When no group lists the file, the form closes and the application ends.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Windows.Forms;
using System.Xml;

namespace ZensaVio
{
	public partial class frmRemoveLink
	{
		public frmRemoveLink()
		{
			this.Load += this.frmRemoveLink_Load;
			this.InitializeComponent();
		}

		/// <summary>
		/// The XML is reloaded first so that LinkPresent and LoadGroups work on the saved data. If
		/// no link is found, the user is told, and the form and application both close.
		/// </summary>
		private void frmRemoveLink_Load(object sender, EventArgs e)
		{
			try
			{
				modMain.LoadXML();
				if (this.LinkPresent())
				{
					this.LoadControls();
					this.LoadGroups();
				}
				else
				{
					var msgBox = new frmMessage("File '" + modMain.FILENAME + "' is not linked with any Group");
					msgBox.ShowDialog();
					this.Close();
					ProjectData.EndApp();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception excep = ex;
				MessageBox.Show(excep.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// The tree only holds top-level group nodes, so checking Nodes is enough. After RemoveLink
		/// saves, the document is reloaded and the tree rebuilt; if this leaves no group,
		/// LoadGroups ends the application.
		/// </summary>
		private void btnRemove_Click(object sender, EventArgs e)
		{
			bool selected = false;
			foreach (TreeNode groupNode in this.tvwGroups.Nodes)
			{
				if (groupNode.Checked)
				{
					selected = true;
					break;
				}
			}
			if (selected)
			{
				this.RemoveLink();
				modMain.LoadXML();
				this.LoadGroups();
			}
			else
			{
				var msgBox = new frmMessage("Select atleast one Group");
				msgBox.ShowDialog();
			}
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			this.Close();
			ProjectData.EndApp();
		}

		private void LoadControls()
		{
			try
			{
				this.txtFile.Text = modMain.FILENAME;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception excep = ex;
				MessageBox.Show(excep.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ProjectData.ClearProjectError();
			}
		}

		private void LoadGroups()
		{
			try
			{
				// The cursor is reset in finally, so an XML error still restores it.
				this.Cursor = Cursors.WaitCursor;
				XmlNodeList stable = modMain.XMLDOC.GetElementsByTagName("Group");
				string group = null;
				this.tvwGroups.Nodes.Clear();
				// group holds the text of the last GroupName seen. The break keeps a group that
				// lists the file twice from appearing twice. Comparisons here are case-sensitive.
				foreach (XmlNode groupNode in stable)
				{
					foreach (XmlNode groupNode1 in groupNode.ChildNodes)
					{
						if (Operators.CompareString(groupNode1.Name, "GroupName", false) == 0)
						{
							group = groupNode1.InnerText;
						}
						else if (Operators.CompareString(groupNode1.Name, "File", false) == 0
							&& Operators.CompareString(groupNode1.InnerText, modMain.FILENAME, false) == 0)
						{
							this.tvwGroups.Nodes.Add(group);
							break;
						}
					}
				}

				// Reached on load or after a removal when no group lists the file any longer.
				if (this.tvwGroups.Nodes.Count == 0)
				{
					var msgBox = new frmMessage("File '" + modMain.FILENAME + "' is not linked with any Group");
					msgBox.ShowDialog();
					this.Close();
					ProjectData.EndApp();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception excep = ex;
				MessageBox.Show(excep.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ProjectData.ClearProjectError();
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		private void RemoveLink()
		{
			try
			{
				XmlNodeList stable = modMain.XMLDOC.GetElementsByTagName("Group");
				string group = null;
				var SB = new System.Text.StringBuilder();
				bool matched = false;
				// For each ticked node, matched is set when a GroupName equals the node text. A
				// later File child equal to FILENAME is then removed and matched cleared, so one
				// File element is removed per match.
				for (int i = 0; i <= this.tvwGroups.Nodes.Count - 1; i++)
				{
					if (this.tvwGroups.Nodes[i].Checked)
					{
						foreach (XmlNode node in stable)
						{
							foreach (XmlNode groupNode1 in node)
							{
								switch (groupNode1.Name)
								{
									case "GroupName":
										if (Operators.CompareString(groupNode1.InnerText, this.tvwGroups.Nodes[i].Text, false) == 0)
										{
											group = groupNode1.InnerText;
											matched = true;
										}
										break;

									case "File":
										if (matched & Operators.CompareString(groupNode1.InnerText, modMain.FILENAME, false) == 0)
										{
											node.RemoveChild(groupNode1);
											matched = false;
											SB.Append("File '" + modMain.FILENAME + "' is removed from '" + group + "' Group");
											SB.Append("\r\n");
										}
										break;
								}
							}
						}
					}
				}

				// The summary appears only if something was removed, but the document is saved to
				// Data.xml in the startup folder either way.
				if (Operators.CompareString(SB.ToString(), "", false) != 0)
				{
					var msgBox = new frmMessage(SB.ToString());
					msgBox.ShowDialog();
				}

				modMain.XMLDOC.Save(Application.StartupPath + "/Data.xml");
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception excep = ex;
				MessageBox.Show(excep.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Unlike LoadGroups, any child element of a Group counts here, GroupName included. After
		/// an error the message is shown and false is returned.
		/// </summary>
		private bool LinkPresent()
		{
			try
			{
				XmlNodeList stable = modMain.XMLDOC.GetElementsByTagName("Group");
				foreach (XmlNode groupNode in stable)
				{
					foreach (XmlNode groupNode1 in groupNode.ChildNodes)
					{
						if (Operators.CompareString(groupNode1.InnerText, modMain.FILENAME, false) == 0)
						{
							return true;
						}
					}
				}
				return false;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception excep = ex;
				MessageBox.Show(excep.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ProjectData.ClearProjectError();
			}
			return false;
		}
	}
}
