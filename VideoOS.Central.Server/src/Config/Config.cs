/*
 * Loads, builds defaults for and saves the central server configuration as one XML document whose
 * sections belong to singleton managers, and keeps the general settings, the license server count
 * and the trial start time. load reads the main file, falls back to the ".previous" copy, and then
 * either hands each section to its manager or builds defaults. loadXMLgeneralSettings runs on both
 * paths. checkSave polls this object's flag and every manager's shouldSave flag and calls save,
 * which gathers every section, moves the old file to ".previous" and writes through a ".temp"
 * file. Clients read and replace the general settings through getGeneralSettings and
 * setGeneralSettings.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Text;
using System.Xml;
using System.IO;
using System.Net.NetworkInformation;

using VideoOS.Central.Server.Managers;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Util;
using Microsoft.Win32;

namespace VideoOS.Central.Server.Config
{
	internal class Config
	{
		/// <summary>
		/// Used here only by getGeneralSettings, to read the demo mode state from the server
		/// controller.
		/// </summary>
		private Server main = null;	// need to know the mainControl to get ServerController when handling Server-Server issues

		/// <summary>
		/// Set by setGeneralSettings and setSave. checkSave saves when this flag or any manager
		/// flag is true, and save clears it only after the new file is in place.
		/// </summary>
		private bool shouldSave = false;
		/// <summary>
		/// Set to the current ticks when a license is valid or when the stored value lies in the
		/// future, and to 0 when nothing is stored.
		/// </summary>
		private long firstTimeInstall = 0;	// ticks
		/// <summary>
		/// The FirstTimeInstall setter writes to the encrypted store when firstTimeInstall differs
		/// from this value. Because this starts at -1 and firstTimeInstall starts at 0, the first
		/// set always writes.
		/// </summary>
		private long firstTimeInstallStored = -1;	// -1 - used to detect if firstTimeInstall has been updated.

		/// <summary>
		/// Passed with the license string to LicensCheck on both the load path and the set path.
		/// </summary>
		private int ELK_Central = CentralConstants.eLic;
		
		private GeneralSettings generalSettings = new GeneralSettings();


		// ----------------- constructor --------------------------------------------
		internal Config(Server main)
		{
			this.main = main;
		}



		// ------------------- methods -----------------------------------------------

		internal object SyncRoot { get { return this; } }

		/// <summary>
		/// Any exception is logged rather than thrown. Files are tried in this order: filename,
		/// then filename + ".previous", then defaults. A file counts as loaded only if it parses
		/// and its root is "centralconfig". For example, a truncated main file logs an error and
		/// the previous copy is tried next.
		/// </summary>
		internal void load(string filename)
		{
			XmlDocument doc = null;
			XmlTextReader r = null;
			XmlNode element = null;

			string previousFileName = filename + ".previous";

			try
			{
				bool loadOk = false;

				if (!File.Exists(filename))
				{
					loadOk = false;
				}
				else
				{
					doc = new XmlDocument();
					r = new XmlTextReader(filename);
					try
					{
						doc.Load(r);

						// The indexer returns the first child element with that name, or null if
						// the root element has another name.
						element = doc["centralconfig"];
						if (element != null)
							loadOk = true;
					}
					catch (Exception e1)
					{
						loadOk = false;
						Log.Info("Config", "Configuration content in error:" + e1.Message + ", LOADING configuration from previous.");
					}
					finally
					{
						// The reader is closed whether or not parsing succeeded, so the file is
						// not held open while the fallback is tried.
						r.Close();
					}
				}

				// not loaded yet and "previous" config exists, then load this file
				if (!loadOk && File.Exists(previousFileName))
				{
					doc = new XmlDocument();
					r = new XmlTextReader(previousFileName);
					try
					{
						doc.Load(r);

						element = doc["centralconfig"];
						if (element != null)
						{
							loadOk = true;
							Log.Info("Config", "Configuration has been loaded from PREVIOUS (Original was missing or invalid)");
						}
					}
					catch (Exception e2)
					{
						loadOk = false;
						Log.Info("Config", "Previous Configuration content in error:" + e2.Message + ", creating default configuration!");
					}
					finally
					{
						r.Close();
					}
				}

				// Sections are loaded in this fixed order, and a missing section gives its manager
				// null. If a manager throws, the later sections are skipped and the outer catch
				// logs the error; defaults are not built in that case.
				if (loadOk && element != null)
				{
					try
					{
						VisualElementManager.Instance.LoadXML(element["visualElements"]);
						loadXMLgeneralSettings(element["generalSettings"]);
						DestinationManager.Instance.loadXML(element["destinations"]);
						ServerConfigManager.Instance.loadXML(element["hosts"]);
						MapManager.Instance.loadXML(element["maps"]);
						ConfigFilterManager.Instance.loadXML(element["filter"]);
						ConfigAlarmManager.Instance.loadXML(element["alarmlist"]);
						TimeProfileManager.Instance.loadXML(element["timeprofiles"]);
						UserSelectionManager.Instance.loadXML(element["userSelect"]);
						RoleManager.Instance.loadXML(element["roles"]);
						VideoOS.Central.Server.PlugIn.PluginManager.Instance.loadXML(element["plugins"]);
						PriorityDefinitionManager.Instance.loadXML(element["priorityDefinition"]);
						FolderManager.Instance.loadXML(element["folders"]);
					}
					finally
					{
						r.Close();
					}
				}
				else
				{
					// Reached when neither file exists or neither one holds a valid
					// "centralconfig" root.
					makeDefault();
				}
			}
			catch (Exception ee)
			{
				Log.Error("Config", "load error: " + ee.Message);
			}
		}

		/// <summary>
		/// Runs the general settings load without a node, so the fields keep whatever
		/// GeneralSettings starts with, while the MAC, license and trial checks still run. Then it
		/// adds a root map and gives null to the filter, role and user-selection managers. Other
		/// managers keep what they already hold.
		/// </summary>
		private void makeDefault()
		{
			loadXMLgeneralSettings(null);

			MapManager.Instance.addMap(new Map(null, "root"));

			ConfigFilterManager.Instance.loadXML(null);

			RoleManager.Instance.loadXML(null);

			UserSelectionManager.Instance.loadXML(null); // empty user selection

			// Recorded as a system operator action with a UTC timestamp.
			SimpleLogEntry l = new SimpleLogEntry(SimpleLogEntry.LogContent.SystemOperatorAction, "Default configuration created", DateTime.Now.ToUniversalTime(), "Config");
			Log.Entry(l);
		}

		/// <summary>
		/// node is null on the defaults path. Order: license key from the registry, server MAC, XML
		/// values (only when a node is given), license check, trial start, then log pruning. The
		/// catch only logs, so an exception skips the remaining steps, but the trace flag at the
		/// end is still applied.
		/// </summary>
		internal void loadXMLgeneralSettings(XmlElement node)
		{
			try
			{
				generalSettings.SLC = Util.Util.ReadRegistryValue("SLClicense");

				string macAddress = "";
				// With two MACs, for example A and B, A is the fallback. B is chosen if a WMI
				// adapter of type "Ethernet 802.3" reports status 2 with MAC B.
				ArrayList mac = AllMacaddress();
				if (mac != null && mac.Count > 0)
				{
					if (mac.Count == 1) // only one interface card, just use that
					{
						macAddress = (string)mac[0];
					}
					else // more than one Mac address, then check for a connection for medthod adaptor.MAC id
					{
						System.Management.ManagementClass classInTrouble =
							new System.Management.ManagementClass("Win32_NetworkAdapter");
						try
						{
							macAddress = (string)mac[0]; // use first in case we cannot find a good one.
							System.Management.ManagementObjectCollection adaptors = classInTrouble.GetInstances();
							foreach (System.Management.ManagementObject adaptor in adaptors)
							{
								if ((string)adaptor["AdapterType"] == "Ethernet 802.3")
								{
									object status = adaptor["NetConnectionStatus"];
									// Convert.ToInt16 turns a null status into 0, so adapters
									// without a status are passed over.
									Int16 status_int = Convert.ToInt16(status);
									string mac_id = adaptor["MacAddress"].ToString();
									Log.Info("NetConnectionCheck", "Status for " + mac_id + "=" + status_int);
									// NetConnectionStatus==2 connected
									if (status_int == 2 && mac.Contains(mac_id)) // find the first connected MAC id, AND which is in the registered ones.
									{
										macAddress = mac_id;
										break;
									}
								}
							}

						}
						catch (Exception e)
						{
							// When the WMI query fails, the first MAC in the list is kept.
							Log.Info("Mac Address", "Test for enabled/disabled net not performed, " + e.Message);
						}
					}
				}

				generalSettings.serverInfo.Add("serverMac", macAddress);

				if (node != null)
				{
					// Each number is parsed in base 10. A malformed value throws to the outer
					// catch, which leaves the later fields, the license check and log pruning
					// undone.
					generalSettings.daysToKeepLog = Convert.ToInt16(NodeUtil.InnerText(node, "logDays"), 10);
					generalSettings.daysToKeepOther = Convert.ToInt16(NodeUtil.InnerText(node, "alarmDays"), 10);
					generalSettings.daysToKeepClosed = Convert.ToInt16(NodeUtil.InnerText(node, "closedDays"), 10);
					generalSettings.fontName = NodeUtil.InnerText(node, "fontName", "Arial");
					// Font size falls back to 8.0 when parsing fails, without stopping the rest of
					// the load.
					generalSettings.fontSize = 8.0f;
					try
					{
						generalSettings.fontSize = Convert.ToSingle(NodeUtil.InnerText(node, "fontSize", "8.0f"));
					}
					catch (Exception) { }
					generalSettings.fontStyle = NodeUtil.InnerText(node, "fontStyle");
					generalSettings.transperantTextBackground = Convert.ToInt16(NodeUtil.InnerText(node, "textBackground"), 10);

					// These are true only for the exact text "True". That matches bool.ToString(),
					// which getXMLgeneralSettings writes.
					generalSettings.trace = ((NodeUtil.InnerText(node, "trace")).Equals("True"));
					generalSettings.animatedAlarms = ((NodeUtil.InnerText(node, "animatedAlarms")).Equals("True"));
					generalSettings.animatedOperationalErrors = ((NodeUtil.InnerText(node, "operationalErrors")).Equals("True"));

					generalSettings.ELK = NodeUtil.InnerText(node, "ELK", "");
				}
				// Check the ELK
				if (generalSettings.ELK != "")
				{
					try
					{
						VideoOS.Central.Util.Check checker = new VideoOS.Central.Util.Check();

						generalSettings.ELKservers = checker.LicensCheck(generalSettings.ELK, this.ELK_Central);
					}
					catch (Exception e1)
					{
						Log.Error("Config", e1.Message);
					}
				}
				if (generalSettings.ELKservers > 0) // if the serverlicense is valid don't setup the timecheck.
				{
					// A licensed start stores the current ticks both in the encrypted "SumCheck"
					// parameter and in firstTimeInstall. It also writes them as "version" under an
					// HKLM class key, which is opened writable and created if absent.
					long ticks = System.DateTime.Now.Ticks;
					Util.Util.SaveAndEncryptParameter("SumCheck", ticks + "");
					firstTimeInstall = System.DateTime.Now.Ticks;


					#region Register in registry in case of uninstall - so that LicenseTool can automatically remove licenses.
					RegistryKey msoftRoot = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\MSoft.Engine.v5", true);
					if (msoftRoot == null)
						msoftRoot = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Classes\\MSoft.Engine.v5");

					msoftRoot.SetValue("version", "" + ticks);
					#endregion Register in registry in case of uninstall...
				}
				else // 30 days trial...
				{
					Log.Info("Config", "No licence - on a 30 days trial.");
					// A missing or empty stored value sets firstTimeInstall to 0.
					string decrypted = Util.Util.LoadAndDecryptParameter("SumCheck");
					if (decrypted == null || decrypted == String.Empty)
					{
						Log.Info("Config", "Trial ran out");
						firstTimeInstall = 0;
					}
					else
					{
						// A stored value that is not numeric throws to the outer catch.
						firstTimeInstall = Convert.ToInt64(decrypted);
						// if time has been set back. then reset FirstTimeIntstall to current time, so that user cannot by-pass the trial.
						if (firstTimeInstall > DateTime.Now.Ticks)
						{
							VideoOS.Central.Util.Util.SaveAndEncryptParameter("SumCheck", "0000000");
							firstTimeInstall = System.DateTime.Now.Ticks;
						}
					}
				}
				// Log entries are pruned using the day count just loaded, or the existing one on
				// the defaults path.
				Log.deleteLog(generalSettings.daysToKeepLog);

			}
			catch (Exception e)
			{
				Log.Error("Config::loadXMLgeneralSettings", "exception:" + e.Message);
			}
			Log.getInstance().setTraceFlag(generalSettings.trace);
		}

		/// <summary>
		/// Elements are written in the order loadXMLgeneralSettings reads them. Numbers and
		/// booleans go through ToString, so booleans round-trip as "True" and "False".
		/// </summary>
		internal string getXMLgeneralSettings()
		{
			return "<generalSettings><logDays>" + generalSettings.daysToKeepLog.ToString() +
				"</logDays><alarmDays>" + generalSettings.daysToKeepOther.ToString() +
				"</alarmDays><closedDays>" + generalSettings.daysToKeepClosed.ToString() +
				"</closedDays><fontName>" + generalSettings.fontName +
				"</fontName><fontSize>" + generalSettings.fontSize +
				"</fontSize><fontStyle>" + generalSettings.fontStyle +
				"</fontStyle><textBackground>" + generalSettings.transperantTextBackground +
				"</textBackground><trace>" + generalSettings.trace.ToString() +
				"</trace><ELK>" + generalSettings.ELK +
				"</ELK><animatedAlarms>" + generalSettings.animatedAlarms.ToString() +
				"</animatedAlarms><operationalErrors>" + generalSettings.animatedOperationalErrors.ToString() +
				"</operationalErrors></generalSettings>";
		}

		//Invoked by the client
		internal GeneralSettings getGeneralSettings()
		{
			// Returns the shared instance itself after stamping the current demo values on it, so
			// changes the caller makes to it also change this config.
			generalSettings.DemoMode = main.getServerController().DemoMode;
			generalSettings.DemoTimeOutDays = main.getServerController().DemoModeTimeOutDays;
			return generalSettings;
		}

		//Invoked by the client
		internal void setGeneralSettings(GeneralSettings gs, string userName)
		{
			// First set the trace flag
			Log.getInstance().setTraceFlag(gs.trace);

			SimpleLogEntry sle = new SimpleLogEntry(SimpleLogEntry.LogContent.SystemOperatorAction, "General settings updated", DateTime.Now.ToUniversalTime(), "By:" + userName);
			Log.Entry(sle);

			// The whole object is replaced, including serverInfo and its MAC entry, with what the
			// client sent. firstTimeInstall and the stored trial value are not touched.
			generalSettings = gs;
			shouldSave = true;	// update and save server configuration

			// ELKservers is always recomputed from the sent key and never taken from the client.
			// An empty key or a failing check gives 0.
			if (generalSettings.ELK != "")
			{
				try
				{
					VideoOS.Central.Util.Check checker = new VideoOS.Central.Util.Check();

					generalSettings.ELKservers = checker.LicensCheck(generalSettings.ELK, ELK_Central);
				}
				catch (Exception e1)
				{
					Log.Error("Config-Set", e1.Message);
					generalSettings.ELKservers = 0;
				}
			}
			else
			{
				generalSettings.ELKservers = 0; // no licenses
			}

			Log.deleteLog(generalSettings.daysToKeepLog);
		}

		/// <summary>
		/// The getter returns the cached ticks. The setter updates them and persists them only
		/// under the condition described at firstTimeInstallStored.
		/// </summary>
		internal long FirstTimeInstall
		{
			get
			{
				return firstTimeInstall;
			}
			set
			{

				if (firstTimeInstall != firstTimeInstallStored)
				{
					VideoOS.Central.Util.Util.SaveAndEncryptParameter("SumCheck", "" + value);
				}

				firstTimeInstallStored = value;
				firstTimeInstall = value;
			}
		}

		// locate all mac addresses
		private ArrayList AllMacaddress()
		{
			ArrayList all = new ArrayList();
			System.Management.ManagementClass classInTrouble = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");

			System.Management.ManagementObjectCollection adaptors = classInTrouble.GetInstances();
			foreach (System.Management.ManagementObject adaptor in adaptors)
			{
				if ((bool)adaptor["IPEnabled"] == true && adaptor["MacAddress"] != null)
					all.Add(adaptor["MacAddress"].ToString());
			}
			return all;
		}

		// -----
		internal void setSave()
		{
			shouldSave = true;
		}

		/// <summary>
		/// Saving is all or nothing: one dirty flag rewrites every section.
		/// </summary>
		internal void checkSave(string fileName)
		{
			if (shouldSave ||
				MapManager.Instance.shouldSave ||
				ServerConfigManager.Instance.shouldSave ||
				ConfigFilterManager.Instance.shouldSave ||
				ConfigAlarmManager.Instance.shouldSave ||
				TimeProfileManager.Instance.shouldSave ||
				UserSelectionManager.Instance.shouldSave ||
				RoleManager.Instance.shouldSave ||
				DestinationManager.Instance.shouldSave ||
				PriorityDefinitionManager.Instance.shouldSave ||
				FolderManager.Instance.shouldSave ||
				VisualElementManager.Instance.ShouldSave ||
				VideoOS.Central.Server.PlugIn.PluginManager.Instance.shouldSave
				)
			{
				save(fileName);
			}
		}

		/// <summary>
		/// Steps: build the XML, move the current file to ".previous" (deleting an older one),
		/// write the text to ".temp", then rename ".temp" to the real name. On any failure the
		/// error is logged and shouldSave stays true, so the next checkSave tries again.
		/// </summary>
		internal void save(string fileName)
		{
			try
			{
				shouldSave = true; // set internal flag before we store XML, just in case a manager is updated while we store this file
				StringBuilder sb = new StringBuilder();

				sb.Append("<centralconfig>");

				sb.Append(getXMLgeneralSettings());
				sb.Append(DestinationManager.Instance.getXML());
				sb.Append(ServerConfigManager.Instance.getXML());
				sb.Append(MapManager.Instance.getXML());
				sb.Append(ConfigFilterManager.Instance.getXML());
				sb.Append(ConfigAlarmManager.Instance.getXML());
				sb.Append(TimeProfileManager.Instance.getXML());
				sb.Append(RoleManager.Instance.getXML());
				sb.Append(UserSelectionManager.Instance.getXml());
				sb.Append(VideoOS.Central.Server.PlugIn.PluginManager.Instance.getXML());
				sb.Append(PriorityDefinitionManager.Instance.getXmlPriorityDefinition());
				sb.Append(FolderManager.Instance.getXML());
				sb.Append(VisualElementManager.Instance.GetXML());

				sb.Append("</centralconfig>");

				if (File.Exists(fileName))
				{
					try
					{
						if (File.Exists(fileName + ".previous"))
						{
							File.Delete(fileName + ".previous");
						}
						File.Move(fileName, fileName + ".previous");
					}
					catch (Exception ei)
					{
						Log.Error("Config", "Configuration Warning: Previous configuration file not updated - " + ei.Message);
						// If the move to ".previous" fails, the file is moved to a name with a "
						// yyyy-MM-dd_hh" stamp instead. hh is the 12-hour clock, so morning and
						// evening of the same day share one name, and the older file is deleted.
						string append = ".previous" + DateTime.Now.ToString(" yyyy-MM-dd_hh");
						if (File.Exists(fileName + append)) File.Delete(fileName + append);
						File.Move(fileName, fileName + append);
					}
				}

				// A ".temp" file left over from an earlier failed save is overwritten.
				StreamWriter fs = new StreamWriter(fileName + ".temp", false);
				try
				{

					fs.Write(sb.ToString());
				}
				finally
				{
					fs.Close();
				}
				// By this point the old file has been moved away, so File.Move, which fails when
				// the target exists, can succeed.
				File.Move(fileName + ".temp", fileName);
				shouldSave = false; // open flag until everything has been stored
			}
			catch (Exception e)
			{
				Log.Error("Config",
					"Configuration Save: Configuration NOT saved - " + e.Message);
			}
		}
	}
}
