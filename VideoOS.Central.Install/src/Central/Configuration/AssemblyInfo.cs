using System;
using System.Runtime.CompilerServices;

[assembly: CLSCompliant(true)]

namespace VideoOS.Central.Configuration
{
	/// <summary>
	/// Summary description for AssemblyInfo.
	/// </summary>
	internal abstract class AssemblyInfoServerBase
	{
		public const string Title = "";
		public const string Description = "";
		public const string Company = "Example Vendor";
		public const string Product = "XProtect Central Server";
		public const string Copyright = "Copyright © 2010 Example Vendor. All rights reserved";
		public const string Trademark = "";
		public const string MajorVersion = "3";
		public const string MinorVersion = "7";
		public const string BuildNumber = "0";
		public const string Revision = "0";
		public const string Culture = "";
		public const bool DelaySign = false;
		public const string KeyFileDirectory = @"c:\VideoOS\Common";
		public const string KeyFileName = @"videoos.snk";
	}
	/// <summary>
	/// Summary description for AssemblyInfo.
	/// </summary>
	internal class AssemblyInfo : AssemblyInfoServerBase
	{
		internal const string Title = "XProtect Central Component";
		internal const string Description = "XProtect Central Server Component";
		internal const string MajorVersion = "3";
		internal const string MinorVersion = "7";
		internal const string BuildNumber = "0";
		internal const string Revision = "0";
		internal const string Product = "XProtect Central Server";

		internal const string Version = AssemblyInfo.MajorVersion + "."
			+ AssemblyInfo.MinorVersion + "." + AssemblyInfo.BuildNumber + "."
			+ AssemblyInfo.Revision;
		internal const string FileVersion = AssemblyInfo.MajorVersion + "."
			+ AssemblyInfo.MinorVersion + "." + AssemblyInfo.BuildNumber + "."
			+ AssemblyInfo.Revision;
	}
}
