/*
 * Stands in for System.ServiceProcess (the Windows service control manager and the service base),
 * which Mono does not implement. The service table is services.xml in the hosts folder (see
 * HostsFolder):
 *   <services><service name="" displayName="" commandLine="mono &quot;/x/Server.exe&quot;"
 *     startType="Automatic" state="Stopped|StartPending|Running|StopPending" pid="0" /></services>
 * Start runs the command line; the service's process (ServiceBase.Run) records itself as running
 * and stops on SIGTERM or SIGINT, which is what Stop sends it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Mono.Unix;
using Mono.Unix.Native;
using WindowsHosts;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

	public enum ServiceAccount { LocalService = 0, NetworkService = 1, LocalSystem = 2, User = 3 }

	public enum ServiceStartMode { Automatic = 2, Manual = 3, Disabled = 4 }

	internal static class ServiceTable
	{
		static XmlDocument Fresh()
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("services"));
			return doc;
		}

		internal static T Use<T>(bool save, Func<XmlDocument, T> use)
		{
			return HostsFolder.Use("services.xml", Fresh, save, use);
		}

		/// <summary>The row of a service by its name or display name, ignoring case; null when none.</summary>
		internal static XmlElement Find(XmlDocument doc, string name)
		{
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("service"))
				if (string.Equals(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(e.GetAttribute("displayName"), name, StringComparison.OrdinalIgnoreCase))
					return e;
			return null;
		}

		internal static XmlElement Get(XmlDocument doc, string name)
		{
			XmlElement e = Find(doc, name);
			if (e == null)
				throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
			return e;
		}

		/// <summary>The recorded state, or Stopped when the recorded process is gone.</summary>
		internal static ServiceControllerStatus Status(XmlElement e)
		{
			ServiceControllerStatus s = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), e.GetAttribute("state"));
			if (s != ServiceControllerStatus.Stopped && !Directory.Exists("/proc/" + e.GetAttribute("pid")))
				return ServiceControllerStatus.Stopped;
			return s;
		}

		internal static void Set(XmlElement e, ServiceControllerStatus state, int pid)
		{
			e.SetAttribute("state", state.ToString());
			e.SetAttribute("pid", pid.ToString());
		}

		/// <summary>Records the state of a service that runs in this process, if it is installed.</summary>
		internal static void Mark(string name, ServiceControllerStatus state)
		{
			int pid = state == ServiceControllerStatus.Stopped ? 0 : Process.GetCurrentProcess().Id;
			Use(true, doc => { XmlElement e = Find(doc, name); if (e != null) Set(e, state, pid); return 0; });
		}
	}

	public class ServiceBase : Component
	{
		public string ServiceName { get; set; }

		protected virtual void OnStart(string[] args) { }

		protected virtual void OnStop() { }

		/// <summary>
		/// Starts each service in this process and keeps them running until the process gets
		/// SIGTERM (ServiceController.Stop) or SIGINT; then stops them.
		/// </summary>
		public static void Run(ServiceBase[] services)
		{
			UnixSignal[] stop = { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
			foreach (ServiceBase s in services)
			{
				s.OnStart(new string[0]);
				ServiceTable.Mark(s.ServiceName, ServiceControllerStatus.Running);
			}
			UnixSignal.WaitAny(stop);
			foreach (ServiceBase s in services)
			{
				ServiceTable.Mark(s.ServiceName, ServiceControllerStatus.StopPending);
				s.OnStop();
				ServiceTable.Mark(s.ServiceName, ServiceControllerStatus.Stopped);
			}
		}
	}

	public class ServiceController
	{
		readonly string name;

		public ServiceController(string name)
		{
			this.name = name;
		}

		public static ServiceController[] GetServices()
		{
			return ServiceTable.Use(false, doc =>
			{
				ArrayList all = new ArrayList();
				foreach (XmlElement e in doc.DocumentElement.SelectNodes("service"))
					all.Add(new ServiceController(e.GetAttribute("name")));
				return (ServiceController[])all.ToArray(typeof(ServiceController));
			});
		}

		public string ServiceName
		{
			get { return ServiceTable.Use(false, doc => ServiceTable.Get(doc, name).GetAttribute("name")); }
		}

		public string DisplayName
		{
			get { return ServiceTable.Use(false, doc => ServiceTable.Get(doc, name).GetAttribute("displayName")); }
		}

		public ServiceControllerStatus Status
		{
			get { return ServiceTable.Use(false, doc => ServiceTable.Status(ServiceTable.Get(doc, name))); }
		}

		public bool CanStop
		{
			get { return Status == ServiceControllerStatus.Running; }
		}

		/// <summary>Runs the service's command line: the program, then its arguments.</summary>
		public void Start()
		{
			ServiceTable.Use(true, doc =>
			{
				XmlElement e = ServiceTable.Get(doc, name);
				if (ServiceTable.Status(e) != ServiceControllerStatus.Stopped)
					throw new InvalidOperationException("An instance of the service " + name + " is already running.");
				string line = e.GetAttribute("commandLine").Trim();
				int split = line.IndexOf(' ');
				Process p = Process.Start(new ProcessStartInfo(split < 0 ? line : line.Substring(0, split),
					split < 0 ? "" : line.Substring(split + 1)) { UseShellExecute = false });
				ServiceTable.Set(e, ServiceControllerStatus.StartPending, p.Id);
				return 0;
			});
		}

		/// <summary>Asks the service's process to stop (SIGTERM).</summary>
		public void Stop()
		{
			ServiceTable.Use(true, doc =>
			{
				XmlElement e = ServiceTable.Get(doc, name);
				if (ServiceTable.Status(e) == ServiceControllerStatus.Stopped)
					throw new InvalidOperationException("Cannot stop service " + name + ": it is not started.");
				int pid = int.Parse(e.GetAttribute("pid"));
				ServiceTable.Set(e, ServiceControllerStatus.StopPending, pid);
				Syscall.kill(pid, Signum.SIGTERM);
				return 0;
			});
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus)
		{
			WaitForStatus(desiredStatus, TimeSpan.MaxValue);
		}

		public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (Status != desiredStatus)
			{
				if (watch.Elapsed > timeout)
					throw new TimeoutException("Time out has expired and the operation has not been completed.");
				Thread.Sleep(250);
			}
		}

		public void Close()
		{
		}
	}

	public class ServiceProcessInstaller : Installer
	{
		/// <summary>Kept for the caller; a service here runs as the user who starts it.</summary>
		public ServiceAccount Account { get; set; }
	}

	/// <summary>
	/// Install enters the service into the table with the command line "mono &lt;assembly&gt;";
	/// Uninstall stops it if it runs and removes it.
	/// </summary>
	public class ServiceInstaller : ComponentInstaller
	{
		public string ServiceName { get; set; }

		public string DisplayName { get; set; }

		public ServiceStartMode StartType { get; set; } = ServiceStartMode.Manual;

		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			ServiceTable.Use(true, doc =>
			{
				if (ServiceTable.Find(doc, ServiceName) != null)
					throw new InvalidOperationException("The specified service " + ServiceName + " already exists.");
				XmlElement e = doc.CreateElement("service");
				e.SetAttribute("name", ServiceName);
				e.SetAttribute("displayName", string.IsNullOrEmpty(DisplayName) ? ServiceName : DisplayName);
				e.SetAttribute("commandLine", "mono \"" + Context.Parameters["assemblypath"] + "\"");
				e.SetAttribute("startType", StartType.ToString());
				ServiceTable.Set(e, ServiceControllerStatus.Stopped, 0);
				doc.DocumentElement.AppendChild(e);
				return 0;
			});
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
			ServiceController sc = new ServiceController(ServiceName);
			if (sc.Status != ServiceControllerStatus.Stopped)
			{
				sc.Stop();
				sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
			}
			ServiceTable.Use(true, doc => doc.DocumentElement.RemoveChild(ServiceTable.Get(doc, ServiceName)));
		}
	}
}
