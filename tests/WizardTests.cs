using System;
using System.Collections;
using System.Configuration.Install;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using VideoOS.Central.ServerInstall;
using VideoOS.Central.Util;
using Xunit;

namespace Central.Tests
{
	public class WizardTests : IDisposable
	{
		readonly string hosts = Path.Combine(Path.GetTempPath(), "central-wizard-" + Guid.NewGuid().ToString("N"));

		public WizardTests()
		{
			Environment.SetEnvironmentVariable("CENTRAL_HOSTS_DIR", hosts);
		}

		public void Dispose()
		{
			if (Directory.Exists(hosts))
				Directory.Delete(hosts, true);
		}

		/// <summary>An instance of one of the wizard's internal installer classes.</summary>
		static object Wizard(string type)
		{
			return Activator.CreateInstance(typeof(SLCValidator).Assembly.GetType("VideoOS.Central.ServerInstall." + type), true);
		}

		static object Get(object o, string member)
		{
			MethodInfo m = o.GetType().GetMethod(member, BindingFlags.Instance | BindingFlags.NonPublic);
			return m != null ? m.Invoke(o, null) : o.GetType().GetProperty(member, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o, null);
		}

		static void AddService(string name, string displayName)
		{
			ServiceInstaller installer = new ServiceInstaller { ServiceName = name, DisplayName = displayName };
			installer.Context = new InstallContext(null, new[] { "assemblypath=/bin/true" });
			installer.Install(new Hashtable());
		}

		// The key check as FormMain calls it; every case keeps Next off, each on its own branch.
		[Theory]
		[InlineData("C37-1234", LicenseCheckResult.InvalidLicense)]        // wrong length
		[InlineData("ABC-1234-5678", LicenseCheckResult.InvalidLicense)]   // another product's key
		[InlineData("C37-12G4-5678", LicenseCheckResult.Error)]            // a group that is not hex
		[InlineData("c37-1234-0000 ", LicenseCheckResult.InvalidLicense)]  // checksum does not match
		public void KeyGateRefusesTheKey(string key, LicenseCheckResult expected)
		{
			string message = "";
			Assert.Equal(expected, SLCValidator.CheckSLC(key, CentralConstants.sLic, ref message));
		}

		[Fact]
		public void WebSitesListsTheSitesWithOneBinding()
		{
			DirectoryEntry site = new DirectoryEntry("IIS://localhost/W3SVC").Children.Add("2", "IIsWebServer");
			site.Properties["ServerBindings"].Add(":80:");
			site.Properties["ServerBindings"].Add(":8080:");
			site.CommitChanges();

			ArrayList sites = (ArrayList)Get(Wizard("WebServiceInstall"), "WebSites");

			Assert.Equal("Default Web Site, port=80", Assert.Single(sites).ToString());
		}

		[Fact]
		public void WebServiceCountsAsInstalledOnceTheSetupHelperMadeTheVirtualDirectory()
		{
			Util.WriteRegistryValue("WebSite", "1");
			Assert.False((bool)Get(Wizard("WebServiceInstall"), "IsWebServiceInstalled"));

			typeof(VideoOS.Central.Install.MainApplication).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { "install" } });

			Assert.True((bool)Get(Wizard("WebServiceInstall"), "IsWebServiceInstalled"));
		}

		[Fact]
		public void InstalledServicesAreFoundByNameOrDisplayName()
		{
			Assert.False((bool)Get(Wizard("ServiceInstall"), "IsServiceInstalled"));
			AddService("MSSQLSERVER", "SQL Server (MSSQLSERVER)");
			AddService("Central1", CentralConstants.CentralServiceName.ToLower());

			Assert.True((bool)Get(Wizard("DBInstaller"), "IsMSDEInstalled"));
			Assert.True((bool)Get(Wizard("ServiceInstall"), "IsServiceInstalled"));
			Assert.Equal(ServiceStatus.Stopped, ServiceControl.GetServiceStatus("Central1", 1));
		}

		// Against the SQL stand-in that .ci/run starts (scripts/start-standins.sh), which also made the database.
		[Fact]
		public void DatabaseStepsSetTheSaPasswordAndRunTheProductScript()
		{
			object db = Wizard("DBInstaller");
			db.GetType().GetProperty("Installpassword", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(db, "pw-" + Guid.NewGuid().ToString("N").Substring(0, 8), null);

			Assert.True((bool)Get(db, "UpdatePassword"));
			Assert.True((bool)Get(db, "CreateDBObjects"));
		}
	}
}
