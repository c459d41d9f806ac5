/*
 * Stands in for aspnet_regiis.exe of the .NET Framework 2.0 folder. "-i" registers ASP.NET with IIS:
 * it maps the ASP.NET file extensions to the ISAPI module of its folder in the ScriptMaps of the web
 * service (IIS://localhost/W3SVC, in the metabase stand-in), which every site below it shows.
 */
using System;
using System.DirectoryServices;
using System.IO;

namespace InstallerTools
{
	internal static class AspNetRegIis
	{
		static readonly string[] Extensions = { ".aspx", ".asmx", ".ashx", ".axd", ".config" };

		internal static int Run(string[] args)
		{
			if (args.Length != 1 || args[0] != "-i")
			{
				Console.Error.WriteLine("aspnet_regiis: only -i (install ASP.NET and map it in IIS) is answered here");
				return 1;
			}
			DirectoryEntry service = new DirectoryEntry("IIS://localhost/W3SVC");
			PropertyValueCollection maps = service.Properties["ScriptMaps"];
			foreach (string ext in Extensions)
			{
				for (int i = maps.Count - 1; i >= 0; i--)
					if (((string)maps[i]).StartsWith(ext + ",", StringComparison.OrdinalIgnoreCase))
						maps.RemoveAt(i);
				maps.Add(ext + "," + Path.Combine(Program.Folder, "aspnet_isapi.dll") + ",1,GET,HEAD,POST,DEBUG");
			}
			service.CommitChanges();
			return 0;
		}
	}
}
