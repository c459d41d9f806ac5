/*
 * Drives the setup helper's Main by reflection and checks its effect on the WebSite registry value
 * and the IIS metabase. Without arguments the value is left as written, and with uninstall it is
 * removed. After install, the virtual directory reopened through its parent path and committed
 * with digest off must keep that setting.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using VideoOS.Central.Util;
using Xunit;

namespace Central.Tests
{
	public class InstallHelperTests
	{
		/// <summary>
		/// The array is wrapped so Invoke passes it as Main's one string[] parameter.
		/// </summary>
		static void RunMain(Type program, params string[] args)
		{
			program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
		}

		[Fact]
		public void SetupHelperWithoutArgumentsLeavesTheWebSite()
		{
			Util.WriteRegistryValue("WebSite", "7");
			RunMain(typeof(VideoOS.Central.Install.MainApplication));
			Assert.Equal("7", Util.ReadRegistryValue("WebSite"));
		}

		[Fact]
		public void SetupHelperUninstallRemovesTheWebSite()
		{
			Util.WriteRegistryValue("WebSite", "1");
			RunMain(typeof(VideoOS.Central.Install.MainApplication), "uninstall");
			Assert.Null(Util.ReadRegistryValue("WebSite"));
		}

		// The directory the helper made, opened again under its metabase parent path, turns digest off.
		[Fact]
		public void VirtualDirectoryUnderAMetabaseParentTurnsDigestOff()
		{
			string hosts = Path.Combine(Path.GetTempPath(), "central-helper-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("CENTRAL_HOSTS_DIR", hosts);
			Util.WriteRegistryValue("WebSite", "1");
			RunMain(typeof(VideoOS.Central.Install.MainApplication), "install");

			VideoOS.Installation.VirtualDirectory dir = new VideoOS.Installation.VirtualDirectory("/LM/W3SVC/1/Root", CentralConstants.IISVirtualDirectory);
			dir.Path = hosts;
			dir.AuthDigest = false;
			dir.CommitChanges();

			// Reads the committed entry back through the IIS provider and requires only that bit
			// 0x10 of the first AuthFlags value is clear.
			Assert.Equal(0, (int)new DirectoryEntry("IIS://localhost/W3SVC/1/Root/" + CentralConstants.IISVirtualDirectory).Properties["AuthFlags"][0] & 0x10);
			Directory.Delete(hosts, true);
		}
	}
}
