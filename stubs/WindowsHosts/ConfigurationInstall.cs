/*
 * Stands in for System.Configuration.Install, whose AssemblyInstaller under Mono returns without
 * running the installers of the assembly. Here AssemblyInstaller loads the assembly and runs
 * Install or Uninstall of each of its [RunInstaller(true)] installer classes, with the context
 * parameter "assemblypath" set to the assembly's full path.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;

namespace System.Configuration.Install
{
	public class InstallContext
	{
		/// <summary>Command-line arguments of the form /name=value, -name=value or name=value.</summary>
		public InstallContext(string logFilePath, string[] commandLine)
		{
			Parameters = new StringDictionary();
			foreach (string arg in commandLine ?? new string[0])
			{
				string a = arg.TrimStart('/', '-');
				int eq = a.IndexOf('=');
				if (a.Length > 0)
					Parameters[eq < 0 ? a : a.Substring(0, eq)] = eq < 0 ? "" : a.Substring(eq + 1);
			}
		}

		public StringDictionary Parameters { get; private set; }
	}

	public class InstallerCollection : Collection<Installer>
	{
	}

	public class Installer
	{
		public Installer()
		{
			Installers = new InstallerCollection();
		}

		public InstallerCollection Installers { get; private set; }

		public InstallContext Context { get; set; }

		public virtual void Install(IDictionary stateSaver)
		{
			foreach (Installer i in Installers)
			{
				i.Context = Context;
				i.Install(stateSaver);
			}
		}

		/// <summary>Uninstalls the contained installers in reverse order.</summary>
		public virtual void Uninstall(IDictionary savedState)
		{
			for (int n = Installers.Count - 1; n >= 0; n--)
			{
				Installers[n].Context = Context;
				Installers[n].Uninstall(savedState);
			}
		}
	}

	public abstract class ComponentInstaller : Installer
	{
	}

	public class AssemblyInstaller : Installer
	{
		/// <summary>A '\' in fileName separates folders, as on Windows.</summary>
		public AssemblyInstaller(string fileName, string[] commandLine)
		{
			Path = System.IO.Path.GetFullPath(fileName.Replace('\\', System.IO.Path.DirectorySeparatorChar));
			Context = new InstallContext(null, commandLine);
		}

		public string Path { get; set; }

		public override void Install(IDictionary savedState)
		{
			LoadInstallers();
			base.Install(savedState);
		}

		public override void Uninstall(IDictionary savedState)
		{
			LoadInstallers();
			base.Uninstall(savedState);
		}

		void LoadInstallers()
		{
			Context.Parameters["assemblypath"] = Path;
			Installers.Clear();
			foreach (Type t in Assembly.LoadFrom(Path).GetTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute));
				if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract)
					Installers.Add((Installer)Activator.CreateInstance(t));
			}
		}
	}
}
