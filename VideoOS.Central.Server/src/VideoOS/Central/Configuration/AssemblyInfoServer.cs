using System;
using System.Reflection;

[assembly: AssemblyTitle(VideoOS.Central.Configuration.AssemblyInfo.Title)]
[assembly: AssemblyDescription(VideoOS.Central.Configuration.AssemblyInfo.Description)]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany(VideoOS.Central.Configuration.AssemblyInfo.Company)]
[assembly: AssemblyProduct(VideoOS.Central.Configuration.AssemblyInfo.Product)]
[assembly: AssemblyCopyright(VideoOS.Central.Configuration.AssemblyInfo.Copyright)]
[assembly: AssemblyTrademark(VideoOS.Central.Configuration.AssemblyInfo.Trademark)]
[assembly: AssemblyCulture(VideoOS.Central.Configuration.AssemblyInfo.Culture)]      
[assembly: AssemblyVersion(VideoOS.Central.Configuration.AssemblyInfo.Version)]
[assembly: AssemblyFileVersion(VideoOS.Central.Configuration.AssemblyInfo.Version)]
[assembly: AssemblyDelaySign(VideoOS.Central.Configuration.AssemblyInfo.DelaySign)]

namespace VideoOS.Central.Configuration
{
	/// <summary>
	/// The version parts are defined once here. AssemblyInfo copies them and joins them into
	/// Version.
	/// </summary>
	abstract class AssemblyInfoServerBase
	{
		public const string	Title						= "";
		public const string	Description					= "";
		public const string	Company						= "Northwind Vision";
		public const string	Product						= "XProtect Central Server";
		public const string	Copyright					= "Copyright © 2010 Northwind Vision. All rights reserved";
		public const string	Trademark					= "";

		// Version information
		public const string	MajorVersion				= "3";
		/// <summary>
		/// Changing any of the four parts here changes both AssemblyVersion and
		/// AssemblyFileVersion, because both read AssemblyInfo.Version.
		/// </summary>
		public const string	MinorVersion				= "7";
		public const string BuildNumber					= "0";

		public const string	Revision					= "0";		// Micro Version

		public const string	Culture						= "";
		public const bool	DelaySign					= false;
		public const string	KeyFileDirectory			= @"c:\VideoOS\Common";
		public const string	KeyFileName					= "videoos.snk";
	}

	class AssemblyInfo : AssemblyInfoServerBase
	{
		internal const string		Title						= "XProtect Central Component";
		internal const string		Description					= "XProtect Central Server Component";

		/// <summary>
		/// These copy the base values under the same names, so a reference through AssemblyInfo
		/// resolves to these members.
		/// </summary>
		internal const string		MajorVersion				= AssemblyInfoServerBase.MajorVersion;
		internal const string		MinorVersion				= AssemblyInfoServerBase.MinorVersion;
		internal const string		BuildNumber					= AssemblyInfoServerBase.BuildNumber;
		internal const string		Revision					= AssemblyInfoServerBase.Revision;	// Micro Version
		internal const string		Product						= AssemblyInfoServerBase.Product;

		// Get version number from AssemblyInfoServerBase above
		internal const string Version				= MajorVersion + "." +  MinorVersion + "." + BuildNumber  + "." + Revision;
		
		internal const string FileVersion			= "3.7.0.0";
	}
}
