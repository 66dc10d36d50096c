/*
 * Starts one of three link dialogs chosen by a comma-separated command-line argument, and holds
 * the shared state those dialogs read. Main keeps the argument's first field as MODNAME, which
 * selects the dialog, and its second field as FILENAME, then fixes XMLFILEPATH to Data.xml beside
 * the executable. LoadXML fills XMLDOC from that file, or from a built-in skeleton when the file
 * is absent. GetIconFileType turns a file's shell-associated icon into a Bitmap.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;

namespace ZensaVio
{
	static class modMain
	{
		private const int Add_Link = 0;
		private const int Linked_Files = 1;
		private const int Remove_Link = 2;
		public static string MODNAME;
		public static string FILENAME;
		public static string XMLFILEPATH;
		/// <summary>
		/// Replaced with a new instance on every LoadXML call, so no reference held before a reload
		/// stays current.
		/// </summary>
		public static XmlDocument XMLDOC;
		
		[STAThreadAttribute()]
		public static void Main()
		{
			var lpCmdArg = Microsoft.VisualBasic.Interaction.Command();
			if (lpCmdArg.Length == 0)
				Microsoft.VisualBasic.CompilerServices.ProjectData.EndApp();
			// For example, "1,C:\a.txt" gives MODNAME "1" and FILENAME "C:\a.txt", which opens the
			// linked-files dialog.
			string[] sArr = lpCmdArg.Split(',');
			MODNAME = sArr[0];
			FILENAME = sArr[1];
			XMLFILEPATH = Application.StartupPath + @"\Data.xml";
			// A code other than "0", "1" or "2" shows no dialog, and Main returns.
			switch (MODNAME)
			{
				case "0": {
					var _Add_Name = new frmLink();
					_Add_Name.ShowDialog();
					break;
				}
				case "1": {
					var _Linked_Files = new frmLinkedFiles();
					_Linked_Files.ShowDialog();
					break;
				}
				case "2": {
					var _Remove_Link = new frmRemoveLink();
					_Remove_Link.ShowDialog();
					break;
				}
			}
		}
		[DllImport("shell32.dll", EntryPoint="ExtractAssociatedIconA", CharSet=CharSet.Ansi, SetLastError=true, ExactSpelling=true)] public static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpIconPath, ref int lpiIcon);
		[DllImport("user32", CallingConvention=CallingConvention.StdCall)] public static extern bool DestroyIcon(IntPtr hIcon);
		public static void LoadXML()
		{
			try
			{
				if (XMLDOC != null)
					XMLDOC = null;
				XMLDOC = new XmlDocument();
				if (File.Exists(XMLFILEPATH))
					XMLDOC.Load(XMLFILEPATH);
				else
				{
					// Gives a first run one empty Group element under Data.
					var sELEMENT = "<Data><Group><GroupName></GroupName></Group></Data>";
					XMLDOC.LoadXml(sELEMENT);
				}

			}
			catch (Exception e)
			{
				// Errors are shown, not rethrown, so callers carry on with whatever XMLDOC now
				// holds.
				MessageBox.Show(e.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		public static Bitmap GetIconFileType(string FileName)
		{
			Bitmap GetIconFileTypeRet = default;
			try
			{
				var tmp_Handle = System.Diagnostics.Process.GetCurrentProcess().Handle;
				int lpiIcon = 1;
				IntPtr RET = ExtractAssociatedIcon(tmp_Handle, ref FileName, ref lpiIcon);
				Bitmap ImageIcon = Icon.FromHandle(RET).ToBitmap();
				// ToBitmap has already copied the pixels, so the native handle can be freed here.
				DestroyIcon(RET);
				GetIconFileTypeRet = ImageIcon;
				return GetIconFileTypeRet;
			}
			catch (DllNotFoundException)
			{
				// No shell32 (Mono): the framework's own icon for the file stands in.
				return Icon.ExtractAssociatedIcon(FileName).ToBitmap();
			}
			catch (Exception e)
			{
				// After this message the method returns null.
				MessageBox.Show(e.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return GetIconFileTypeRet;
		}
	}
}
