using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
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
			Environment.SetEnvironmentVariable("SystemRoot", null);
			if (Directory.Exists(hosts))
				Directory.Delete(hosts, true);
		}

		/// <summary>The wizard's own build folder, where its build put the programs it starts.</summary>
		internal static string WizardBuild
		{
			get
			{
				DirectoryInfo bin = new DirectoryInfo(Path.GetDirectoryName(typeof(SLCValidator).Assembly.Location));
				return Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "VideoOS.Central.ServerInstall", "bin", bin.Parent.Name, bin.Name);
			}
		}

		/// <summary>An instance of one of the wizard's internal installer classes.</summary>
		internal static object Wizard(string type)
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

		// Its success path reports nothing, so it runs without the form (null).
		[Fact]
		public void AspNetRegistrationMapsTheExtensionsForTheWebService()
		{
			Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(WizardBuild, "Windows"));

			Assert.True((bool)typeof(IISRegistration).GetMethod("DoIt", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { null }));
			Assert.StartsWith(".aspx,", (string)new DirectoryEntry("IIS://localhost/W3SVC").Properties["ScriptMaps"][0]);
		}
	}

	// The service step starts the server (ports 1249, 22331): the fixture's server is stopped meanwhile.
	[Collection("Server")]
	public class WizardServiceTests : IDisposable
	{
		readonly string hosts = Path.Combine(Path.GetTempPath(), "central-wizard-" + Guid.NewGuid().ToString("N"));
		readonly string service = Path.Combine(Path.GetDirectoryName(typeof(SLCValidator).Assembly.Location), "service");
		readonly string rootpath = Util.ReadRegistryValue("rootpath");
		readonly ServerFixture fixture;

		public WizardServiceTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			Environment.SetEnvironmentVariable("CENTRAL_HOSTS_DIR", hosts);
			// The package and what it installs, beside the wizard as its build puts them (kept, not
			// rewritten while a server may run from there).
			Directory.CreateDirectory(service);
			foreach (string file in Directory.GetFiles(Path.Combine(WizardTests.WizardBuild, "service")))
			{
				string copy = Path.Combine(service, Path.GetFileName(file));
				if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) < File.GetLastWriteTimeUtc(file))
					File.Copy(file, copy, true);
			}
			Directory.CreateDirectory(Path.Combine(hosts, "root"));
			Util.WriteRegistryValue("rootpath", Path.Combine(hosts, "root"));
			fixture.Stop();
		}

		public void Dispose()
		{
			ServiceControl.StopService(CentralConstants.CentralServiceName);
			if (rootpath != null)
				Util.WriteRegistryValue("rootpath", rootpath);
			else
				Util.RemoveRegistryValue("rootpath");
			Directory.Delete(hosts, true);
			fixture.Start();
		}

		/// <summary>
		/// Mono's forms need an X display; without one (the tests run headless) an Xvfb of its own,
		/// which ends when this process, its last client, does.
		/// </summary>
		internal static void Display()
		{
			if (Environment.GetEnvironmentVariable("DISPLAY") != null)
				return;
			Process x = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -terminate") { UseShellExecute = false, RedirectStandardOutput = true });
			Environment.SetEnvironmentVariable("DISPLAY", ":" + x.StandardOutput.ReadLine());
		}

		// As task() runs it: on the install thread, the installer's exit handled on the form's thread.
		[Fact]
		public void ServiceStepInstallsAndStartsTheServerService()
		{
			Display();
			using (Form main = (Form)WizardTests.Wizard("FormMain"))
			{
				// The form's window, made on this thread: show and the installer's Exited go to it.
				IntPtr handle = main.Handle;
				object step = WizardTests.Wizard("ServiceInstall");
				bool installed = false;
				Thread task = new Thread(() => installed = (bool)step.GetType().GetMethod("InstallServerService", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(step, new object[] { main }));
				task.Start();
				while (!task.Join(20))
					Application.DoEvents();

				Assert.True(installed);
			}
			Assert.Equal(ServiceStatus.Running, ServiceControl.GetServiceStatus(CentralConstants.CentralServiceName, 1));
		}
	}
}
