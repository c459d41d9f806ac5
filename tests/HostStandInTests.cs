/*
 * Runs the installers' Main entry points by reflection, with CENTRAL_HOSTS_DIR pointing at a fresh
 * temporary folder, and then reads the XML files they leave there. Each test starts from an empty
 * folder, which Dispose deletes. The service test checks three things: install writes one entry, a
 * second install leaves services.xml byte-for-byte the same, and uninstall removes the entry. The
 * setup test checks that the virtual-directory entry appears in metabase.xml and is removed again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using VideoOS.Central.Util;
using Xunit;

// The tests share the machine's registry and the hosts folder that an environment variable names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Central.Tests
{
	public class HostStandInTests : IDisposable
	{
		/// <summary>
		/// xUnit creates one instance for each test, so every test gets its own folder name.
		/// </summary>
		readonly string hosts = Path.Combine(Path.GetTempPath(), "central-hosts-" + Guid.NewGuid().ToString("N"));

		public HostStandInTests()
		{
			Environment.SetEnvironmentVariable("CENTRAL_HOSTS_DIR", hosts);
		}

		public void Dispose()
		{
			Directory.Delete(hosts, true);
		}

		/// <summary>
		/// Main is non-public, and the string array is wrapped in an object array so Invoke passes
		/// it as Main's single parameter instead of spreading it.
		/// </summary>
		static void RunMain(Type program, params string[] args)
		{
			program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
		}

		XmlNode Select(string file, string xpath)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(hosts, file));
			return doc.SelectSingleNode(xpath);
		}

		[Fact]
		public void ServiceInstallerInstallsOnceAndUninstalls()
		{
			string assembly = typeof(VideoOS.Central.Server.Server).Assembly.Location;
			string name = "name=" + Path.GetFileName(assembly);
			RunMain(typeof(VideoOS.Central.Server.Form1), name);
			XmlElement service = (XmlElement)Select("services.xml", "/services/service");
			Assert.Equal(CentralConstants.CentralServiceName, service.GetAttribute("name"));
			Assert.Equal("mono \"" + assembly + "\"", service.GetAttribute("commandLine"));

			// The text is saved so the second install can be compared whole: any added or
			// rewritten entry would change it.
			string table = File.ReadAllText(Path.Combine(hosts, "services.xml"));
			RunMain(typeof(VideoOS.Central.Server.Form1), name);
			Assert.Equal(table, File.ReadAllText(Path.Combine(hosts, "services.xml")));

			RunMain(typeof(VideoOS.Central.Server.Form1), name, "uninstall");
			Assert.Null(Select("services.xml", "/services/service"));
		}

		[Fact]
		public void SetupHelperInstallCreatesAndUninstallRemovesTheVirtualDirectory()
		{
			string vdir = "/MetaBase/IIsWebVirtualDir[@Location='/LM/W3SVC/1/Root/" + CentralConstants.IISVirtualDirectory + "']";
			Util.WriteRegistryValue("WebSite", "1");
			RunMain(typeof(VideoOS.Central.Install.MainApplication), "install");
			XmlElement entry = (XmlElement)Select("metabase.xml", vdir);
			Assert.True(Directory.Exists(entry.GetAttribute("Path")));
			Assert.Equal("main.html", entry.GetAttribute("DefaultDoc"));

			RunMain(typeof(VideoOS.Central.Install.MainApplication), "uninstall");
			Assert.Null(Select("metabase.xml", vdir));
		}
	}
}
