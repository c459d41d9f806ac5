/*
 * Stand-in for the maker's VideoOS.Common.ServerAPIHelper namespace (imported by
 * VisualElementManager; nothing of it is called there). Holds how this stand-in library reads an
 * image server's systeminfo.xml (the document ImageServerClientBase.GetConfigFromSystemInfo parses)
 * into a configuration, for VideoOS.Shared.ServerAPI.ServerConfiguration(XmlDocument):
 *   each engines/engine        -> a recorder: id from its optional <guid> child, name from @name,
 *                                 web server URI from <hostname>/<port> when given;
 *   cameras/camera             -> a camera: id from <guid>, name from @cameraid, PTZ from <ptz>
 *                                 (pan/tilt/zoom = absolute|relative, ptzcenter, ptzrectangle = yes),
 *                                 <ipix><enabled>yes</enabled></ipix>, <presets><preset>name</preset>;
 *   camera events/event[@guid] -> an input (type OUTPUT is left out); outputs/output[@guid] -> an output;
 *   globalevents/event[@guid]  -> an event type; audiodevices / speakerdevices -> microphones / speakers.
 * Description and time zone are not in the document and stay null.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using VideoOS.Common.Proxy.Server;

namespace VideoOS.Common.ServerAPIHelper
{
	internal static class SystemInfoXml
	{
		internal static ConfigurationInfo Read(XmlDocument doc)
		{
			ConfigurationInfo ci = new ConfigurationInfo();
			List<EventTypeInfo> events = new List<EventTypeInfo>();
			List<RecorderInfo> recorders = new List<RecorderInfo>();
			foreach (XmlElement engine in doc.SelectNodes("/methodresponse/engines/engine"))
			{
				RecorderInfo ri = new RecorderInfo();
				ri.RecorderId = ParseGuid(Text(engine, "guid"));
				ri.Name = engine.GetAttribute("name");
				if (Text(engine, "hostname") != null)
					ri.WebServerUri = "http://" + Text(engine, "hostname") + ":" + Text(engine, "port") + "/";
				List<CameraInfo> cameras = new List<CameraInfo>();
				List<InputInfo> inputs = new List<InputInfo>();
				List<OutputInfo> outputs = new List<OutputInfo>();
				foreach (XmlElement c in engine.SelectNodes("cameras/camera"))
				{
					CameraInfo cam = new CameraInfo { DeviceId = ParseGuid(Text(c, "guid")), Name = c.GetAttribute("cameraid") };
					cam.Pan = Axis(c, "pan");
					cam.Tilt = Axis(c, "tilt");
					cam.Zoom = Axis(c, "zoom");
					cam.CenterOnPositionInView = Text(c, "ptz/ptzcenter") == "yes";
					cam.CenterAndZoomToRectangle = Text(c, "ptz/ptzrectangle") == "yes";
					cam.IpixEnabled = Text(c, "ipix/enabled") == "yes";
					cam.PtzEnabled = cam.Pan != null || cam.Tilt != null || cam.Zoom != null || cam.IpixEnabled;
					List<string> presets = new List<string>();
					foreach (XmlNode p in c.SelectNodes("presets/preset"))
						presets.Add(p.InnerText);
					cam.Presets = presets.ToArray();
					cameras.Add(cam);
					foreach (XmlElement e in c.SelectNodes("events/event"))
						if (e.GetAttribute("type").ToUpperInvariant() != "OUTPUT")
							inputs.Add(new InputInfo { DeviceId = ParseGuid(e.GetAttribute("guid")), Name = e.InnerText });
					foreach (XmlElement o in c.SelectNodes("outputs/output"))
					{
						Guid id = ParseGuid(o.GetAttribute("guid"));
						if (!outputs.Exists(x => x.DeviceId == id))
							outputs.Add(new OutputInfo { DeviceId = id, Name = o.InnerText });
					}
				}
				foreach (XmlElement e in engine.SelectNodes("globalevents/event"))
					events.Add(new EventTypeInfo { EventTypeId = ParseGuid(e.GetAttribute("guid")), Name = e.InnerText });
				ri.Cameras = cameras.ToArray();
				ri.Inputs = inputs.ToArray();
				ri.Outputs = outputs.ToArray();
				ri.Microphones = Devices(engine, "audiodevices/audiodevice");
				ri.Speakers = Devices(engine, "speakerdevices/speakerdevice");
				recorders.Add(ri);
			}
			ci.Recorders = recorders.ToArray();
			ci.EventTypes = events.ToArray();
			return ci;
		}

		static DeviceInfo[] Devices(XmlElement engine, string path)
		{
			List<DeviceInfo> list = new List<DeviceInfo>();
			foreach (XmlElement d in engine.SelectNodes(path))
				list.Add(new DeviceInfo { DeviceId = ParseGuid(Text(d, "guid")), Name = Text(d, "displayname") });
			return list.ToArray();
		}

		static string Axis(XmlElement camera, string axis)
		{
			string v = Text(camera, "ptz/" + axis);
			return v == "absolute" || v == "relative" ? v : null;
		}

		static string Text(XmlElement e, string path)
		{
			XmlNode n = e.SelectSingleNode(path);
			return n == null ? null : n.InnerText;
		}

		static Guid ParseGuid(string s)
		{
			Guid g;
			return Guid.TryParse(s, out g) ? g : Guid.Empty;
		}
	}
}
