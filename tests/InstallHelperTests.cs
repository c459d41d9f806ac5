using System;
using System.Reflection;
using VideoOS.Central.Util;
using Xunit;

namespace Central.Tests
{
	public class InstallHelperTests
	{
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
	}
}
