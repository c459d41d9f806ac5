/*
 * Stand-in for the maker's VideoOS.Common.CommandApi.CommandDataContracts namespace (imported by
 * IStatusSession; nothing of it is called there). Holds how this stand-in library reads the
 * configuration a server answers to GetConfiguration (transport: see Protocols.cs):
 *
 *   <result>
 *     <eventtype id="{guid}" name="Door opened"/>                       (any number)
 *     <recorder id="{guid}" name="..." description="..." timezone="..." uri="http://host:port/">
 *       <camera id="{guid}" name="..." ptz="yes" pan="absolute" tilt="relative" zoom="absolute"
 *               center="yes" rectangle="no" ipix="no"> <preset>Home</preset> ... </camera>
 *       <input id="{guid}" name="..."/>  <output id="{guid}" name="..."/>
 *       <microphone id="{guid}" name="..."/>  <speaker id="{guid}" name="..."/>
 *     </recorder>
 *   </result>
 *
 * A missing description or timezone attribute gives null. Flags are yes/true/1. Other attributes
 * and elements are ignored.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using VideoOS.Common.Proxy.Server;

namespace VideoOS.Common.CommandApi.CommandDataContracts
{
	internal static class ConfigurationXml
	{
		internal static ConfigurationInfo Read(XmlElement result)
		{
			ConfigurationInfo ci = new ConfigurationInfo();
			List<EventTypeInfo> events = new List<EventTypeInfo>();
			foreach (XmlElement e in result.SelectNodes("eventtype"))
				events.Add(new EventTypeInfo { EventTypeId = new Guid(e.GetAttribute("id")), Name = e.GetAttribute("name") });
			ci.EventTypes = events.ToArray();
			List<RecorderInfo> recorders = new List<RecorderInfo>();
			foreach (XmlElement r in result.SelectNodes("recorder"))
			{
				RecorderInfo ri = new RecorderInfo();
				ri.RecorderId = new Guid(r.GetAttribute("id"));
				ri.Name = r.GetAttribute("name");
				ri.Description = Attr(r, "description");
				ri.TimeZoneName = Attr(r, "timezone");
				ri.WebServerUri = Attr(r, "uri");
				List<CameraInfo> cameras = new List<CameraInfo>();
				foreach (XmlElement c in r.SelectNodes("camera"))
				{
					CameraInfo cam = Device<CameraInfo>(c);
					cam.PtzEnabled = Flag(c, "ptz");
					cam.IpixEnabled = Flag(c, "ipix");
					cam.CenterOnPositionInView = Flag(c, "center");
					cam.CenterAndZoomToRectangle = Flag(c, "rectangle");
					cam.Pan = Attr(c, "pan");
					cam.Tilt = Attr(c, "tilt");
					cam.Zoom = Attr(c, "zoom");
					List<string> presets = new List<string>();
					foreach (XmlElement p in c.SelectNodes("preset"))
						presets.Add(p.InnerText);
					cam.Presets = presets.ToArray();
					cameras.Add(cam);
				}
				ri.Cameras = cameras.ToArray();
				ri.Inputs = Devices<InputInfo>(r, "input");
				ri.Outputs = Devices<OutputInfo>(r, "output");
				ri.Microphones = Devices<DeviceInfo>(r, "microphone");
				ri.Speakers = Devices<DeviceInfo>(r, "speaker");
				recorders.Add(ri);
			}
			ci.Recorders = recorders.ToArray();
			return ci;
		}

		internal static string Attr(XmlElement e, string name)
		{
			return e.HasAttribute(name) ? e.GetAttribute(name) : null;
		}

		internal static bool Flag(XmlElement e, string name)
		{
			string v = e.GetAttribute(name).ToLowerInvariant();
			return v == "yes" || v == "true" || v == "1";
		}

		static T Device<T>(XmlElement e) where T : DeviceInfo, new()
		{
			return new T { DeviceId = new Guid(e.GetAttribute("id")), Name = e.GetAttribute("name") };
		}

		static T[] Devices<T>(XmlElement parent, string name) where T : DeviceInfo, new()
		{
			List<T> list = new List<T>();
			foreach (XmlElement e in parent.SelectNodes(name))
				list.Add(Device<T>(e));
			return list.ToArray();
		}
	}
}
