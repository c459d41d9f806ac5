using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using VideoOS.Central.PluginLoad;
using VideoOS.Central.Util;
using Xunit;

namespace Central.Tests
{
	public class SharedLibraryTests
	{
		[Fact]
		public void LicenceCheckRefusesAKey()
		{
			Assert.Equal(0, new Check().LicensCheck("C37-1234-5678-9ABC", CentralConstants.eLic));
		}

		[Fact]
		public void EncryptedParameterRoundTripsAndIsNotStoredPlain()
		{
			Util.SaveAndEncryptParameter("SharedLibraryTests", "secret 1");
			try
			{
				Assert.Equal("secret 1", Util.LoadAndDecryptParameter("SharedLibraryTests"));
				Assert.DoesNotContain("secret", Util.ReadRegistryValue("SharedLibraryTests"));
			}
			finally
			{
				Util.RemoveRegistryValue("SharedLibraryTests");
			}
		}

		[Fact]
		public void ServerConnectsWithWhatTheInstallerSaved()
		{
			string saved = Util.ReadRegistryValue(DBConnectionManager.ConnectionStringParameter);
			try
			{
				DBConnectionManager.SaveAndEncryptConnectionString("127.0.0.1,14333", CentralConstants.DbDataBaseName, "sa", "pw 1");
				Assert.Equal(String.Format(DBConnectionManager.FormatConnectionString, "127.0.0.1,14333", CentralConstants.DbDataBaseName, "sa", "pw 1"),
					DBConnectionManager.GetConnection().ConnectionString);

				Util.RemoveRegistryValue(DBConnectionManager.ConnectionStringParameter);
				Assert.Equal(String.Format(DBConnectionManager.FormatConnectionStringTrusted, "localhost", CentralConstants.DbDataBaseName),
					DBConnectionManager.GetConnection().ConnectionString);
			}
			finally
			{
				if (saved == null)
					Util.RemoveRegistryValue(DBConnectionManager.ConnectionStringParameter);
				else
					Util.WriteRegistryValue(DBConnectionManager.ConnectionStringParameter, saved);
			}
		}

		[Fact]
		public void PluginLoaderFindsThePlugInOfAFolderAndReportsABadDll()
		{
			string folder = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid());
			Directory.CreateDirectory(folder);
			CompilerParameters options = new CompilerParameters();
			options.OutputAssembly = Path.Combine(folder, "SamplePlugIn.dll");
			CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options,
				"public class SamplePlugIn : System.ICloneable { public object Clone() { return this; } }");
			Assert.False(built.Errors.HasErrors);
			File.WriteAllText(Path.Combine(folder, "Broken.dll"), "not an assembly");

			PluginLoadManager.LoadFromFolder(folder, "*.dll", typeof(ICloneable), false, false, true);

			Assert.Contains(PluginLoadManager.GetPluginsOfType(typeof(ICloneable), false).Cast<object>(), p => p.GetType().Name == "SamplePlugIn");
			Assert.Contains("Broken.dll", Assert.Single(PluginLoadManager.LastMessages));
		}
	}
}
