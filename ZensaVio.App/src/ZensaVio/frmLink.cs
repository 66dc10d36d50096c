using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Windows.Forms;
using System.Xml;

namespace ZensaVio
{
	/// <summary>
	/// Mode 0: links FILENAME with the groups checked in the tree and with a new group typed below
	/// it, then saves Data.xml.
	/// </summary>
	public partial class frmLink
	{
		public frmLink()
		{
			this.Load += this.frmLink_Load;
			this.InitializeComponent();
		}

		private void frmLink_Load(object sender, EventArgs e)
		{
			try
			{
				modMain.LoadXML();
				this.txtFile.Text = modMain.FILENAME;
				this.LoadGroups();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ProjectData.ClearProjectError();
			}
		}

		private void btnAdd_Click(object sender, EventArgs e)
		{
			bool selected = this.txtGroup.Text.Trim().Length > 0;
			foreach (TreeNode groupNode in this.tvwGroups.Nodes)
			{
				selected |= groupNode.Checked;
			}
			if (selected)
			{
				this.AddLink();
				// As in frmRemoveLink, the saved document is read again and the list rebuilt.
				modMain.LoadXML();
				this.LoadGroups();
				this.txtGroup.Text = "";
			}
			else
			{
				var msgBox = new frmMessage("Select atleast one Group or enter a new Group");
				msgBox.ShowDialog();
			}
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			this.Close();
			ProjectData.EndApp();
		}

		/// <summary>
		/// Lists every named group; the empty group that LoadXML seeds is left out.
		/// </summary>
		private void LoadGroups()
		{
			this.tvwGroups.Nodes.Clear();
			foreach (XmlNode groupNode in modMain.XMLDOC.GetElementsByTagName("Group"))
			{
				XmlNode name = groupNode["GroupName"];
				if (name != null && Operators.CompareString(name.InnerText, "", false) != 0)
				{
					this.tvwGroups.Nodes.Add(name.InnerText);
				}
			}
		}

		private void AddLink()
		{
			try
			{
				var SB = new System.Text.StringBuilder();
				foreach (TreeNode groupNode in this.tvwGroups.Nodes)
				{
					if (groupNode.Checked)
					{
						this.AddFile(this.FindGroup(groupNode.Text), SB);
					}
				}

				string newGroup = this.txtGroup.Text.Trim();
				if (Operators.CompareString(newGroup, "", false) != 0)
				{
					// A name already in use adds to that group; otherwise the seeded empty group
					// takes the name, or a new group is made.
					XmlNode group = this.FindGroup(newGroup) ?? this.FindGroup("");
					if (group == null)
					{
						group = modMain.XMLDOC.CreateElement("Group");
						group.AppendChild(modMain.XMLDOC.CreateElement("GroupName"));
						modMain.XMLDOC.DocumentElement.AppendChild(group);
					}
					group["GroupName"].InnerText = newGroup;
					this.AddFile(group, SB);
				}

				modMain.XMLDOC.Save(modMain.XMLFILEPATH);
				var msgBox = new frmMessage(SB.ToString());
				msgBox.ShowDialog();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				ProjectData.ClearProjectError();
			}
		}

		private XmlNode FindGroup(string name)
		{
			foreach (XmlNode groupNode in modMain.XMLDOC.GetElementsByTagName("Group"))
			{
				if (groupNode["GroupName"] != null && Operators.CompareString(groupNode["GroupName"].InnerText, name, false) == 0)
				{
					return groupNode;
				}
			}
			return null;
		}

		/// <summary>
		/// Appends a File entry for FILENAME unless the group holds one already.
		/// </summary>
		private void AddFile(XmlNode group, System.Text.StringBuilder SB)
		{
			string name = group["GroupName"].InnerText;
			foreach (XmlNode fileNode in group.ChildNodes)
			{
				if (Operators.CompareString(fileNode.Name, "File", false) == 0
					&& Operators.CompareString(fileNode.InnerText, modMain.FILENAME, false) == 0)
				{
					SB.Append("File '" + modMain.FILENAME + "' is already linked with '" + name + "' Group");
					SB.Append("\r\n");
					return;
				}
			}
			XmlElement file = modMain.XMLDOC.CreateElement("File");
			file.InnerText = modMain.FILENAME;
			group.AppendChild(file);
			SB.Append("File '" + modMain.FILENAME + "' is linked with '" + name + "' Group");
			SB.Append("\r\n");
		}
	}
}
