/*
 * Entry point of the setup helper: the first argument picks install or uninstall for a virtual
 * directory on the IIS site whose id is stored in the registry value WebSite, and it falls back to
 * site 1 when that value is not a number.
 */
using System;
using System.Reflection;
using VideoOS.Central.Util;

namespace VideoOS.Central.Install
{
	/// <summary>
	/// Summary description for MainApplication.
	/// </summary>
	public class MainApplication
	{
		public MainApplication()
		{
		}


		[STAThread]
		static void Main(string[] args)
		{

			// With no arguments nothing happens; any argument after the first is ignored, and the
			// case of the action does not matter.
			if (args.Length > 0)
			{
				string action = args[0].ToUpper();
				int webSiteId = 1;
				string strWebSite = Util.Util.ReadRegistryValue("WebSite");
				try
				{
					// A value that is not numeric throws, so site 1 is used.
					webSiteId = Convert.ToInt32(strWebSite);
				}
				catch (Exception)
				{
					webSiteId = 1;
				}
				if (action == "INSTALL")
				{
					Install(webSiteId);
				}
				else if (action == "UNINSTALL")
				{
					UnInstall(webSiteId);
					// The stored site is removed even when the uninstall failed, because UnInstall
					// swallows its errors.
					Util.Util.RemoveRegistryValue("WebSite");
				}
			}
		}


		static void Install(int webSiteId)
		{
			// Target is the folder of this executable; for C:\App the physical path becomes
			// C:\App\IIS\<virtual directory name>.
			string target = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			try
			{
				VideoOS.Installation.VirtualDirectory newVirDir = new VideoOS.Installation.VirtualDirectory(webSiteId, CentralConstants.IISVirtualDirectory);
				newVirDir.AuthNTLM = true;
				newVirDir.AuthBasic = false;
				newVirDir.AuthDigest = true;
				newVirDir.AuthAnonymous = false;

				newVirDir.ContentIndexed = false;
				newVirDir.EnableDefaultDoc = true;
				newVirDir.DefaltDoc = "main.html";
				newVirDir.AppPoolId = "Classic .NET AppPool";
				newVirDir.Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(target, @".\IIS\" + CentralConstants.IISVirtualDirectory));
				newVirDir.CommitChanges();
			}
			catch (Exception ex)
			{
				// IndexOf greater than zero means the code appears somewhere after the first
				// character of the message.
				if (ex.Message.IndexOf("80005006") > 0)
					System.Windows.Forms.MessageBox.Show("Service coule not be registred in the IIS: " + ex.Message + "\r\nNOTE: This can be because an older verion of the Central definition is still in the MetaBase.xml or .bin file, but not visible in the Manager UI.");
				else
					System.Windows.Forms.MessageBox.Show("Service could not be registred in the IIS: " + ex.Message + "\r\n" + ex.StackTrace);
			}


		}

		static void UnInstall(int webSiteId)
		{
			try
			{
				VideoOS.Installation.VirtualDirectory newVirDir = new VideoOS.Installation.VirtualDirectory(webSiteId, CentralConstants.IISVirtualDirectory);
				newVirDir.Delete();
			}
			catch (Exception)
			{
			}
		}
	}
}
