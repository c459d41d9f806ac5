/*
 * Stand-in for the maker's VideoOS.Common.Proxy.Recorder.Status library: the status service of a
 * recording server (got from CommandService.GetRecorderStatusService, used by
 * RecorderStatusServiceCentral) and the statuses it reports. Each call goes over HTTP to the server
 * of the CommandService it came from (transport: see Protocols.cs), carrying the token given and
 * the recorder's id:
 *   StartStatusSession   <recorder/>                          -> <result>{session guid}</result>
 *   StopStatusSession    <recorder/><session/>
 *   SubscribeDeviceStatus / SubscribeEventStatus  <recorder/><session/><ids><id/>...</ids>  (replaces the set)
 *   SubscribeConfigurationStatus  <recorder/><session/><subscribe>true|false</subscribe>
 *   GetStatus            <recorder/><session/><timeout>ms</timeout>  -> waits at most timeout, answers
 *     <result> <event time= eventid= sourceid= seq=/> <camera time= device= enabled= started= error=/>
 *              <input .. state="Active|Inactive"/> <output .. state=../> <configurationchanged time=/> </result>
 *   (time = Unix ms UTC; flags 1/0 or true/false; input and output take enabled/started/error too.)
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using VideoOS.Common.Protocols;
using VideoOS.Common.Util;

namespace VideoOS.Common.Proxy.Recorder.Status
{
	public class RecorderStatusService
	{
		readonly string url;
		readonly ICredentials credentials;
		readonly Guid recorderId;

		internal RecorderStatusService(string url, ICredentials credentials, Guid recorderId)
		{
			this.url = url;
			this.credentials = credentials;
			this.recorderId = recorderId;
		}

		XmlElement Call(string method, string token, Guid sessionId, string args)
		{
			string session = sessionId == Guid.Empty ? "" : XmlCall.Arg("session", sessionId);
			return XmlCall.Invoke(url, credentials, method, token, XmlCall.Arg("recorder", recorderId) + session + args);
		}

		public Guid StartStatusSession(string token)
		{
			return new Guid(Call("StartStatusSession", token, Guid.Empty, "").InnerText);
		}

		public void StopStatusSession(string token, Guid sessionId)
		{
			Call("StopStatusSession", token, sessionId, "");
		}

		public void SubscribeDeviceStatus(string token, Guid sessionId, Guid[] deviceIds)
		{
			Call("SubscribeDeviceStatus", token, sessionId, Ids(deviceIds));
		}

		public void SubscribeEventStatus(string token, Guid sessionId, Guid[] eventIds)
		{
			Call("SubscribeEventStatus", token, sessionId, Ids(eventIds));
		}

		public void SubscribeConfigurationStatus(string token, Guid sessionId, bool subscribe)
		{
			Call("SubscribeConfigurationStatus", token, sessionId, XmlCall.Arg("subscribe", subscribe ? "true" : "false"));
		}

		public StatusBase[] GetStatus(string token, Guid sessionId, int millisecondsTimeout)
		{
			XmlElement result = Call("GetStatus", token, sessionId, XmlCall.Arg("timeout", millisecondsTimeout));
			List<StatusBase> list = new List<StatusBase>();
			foreach (XmlElement e in result.ChildNodes.OfType<XmlElement>())
			{
				StatusBase s;
				switch (e.Name)
				{
					case "event":
						s = new EventStatus { EventId = new Guid(e.GetAttribute("eventid")), SourceId = new Guid(e.GetAttribute("sourceid")), SequenceNo = long.Parse(e.GetAttribute("seq")) };
						break;
					case "camera": s = Device(new CameraDeviceStatus(), e); break;
					case "input": s = Device(new InputDeviceStatus { State = State(e) }, e); break;
					case "output": s = Device(new OutputDeviceStatus { State = State(e) }, e); break;
					case "configurationchanged": s = new ConfigurationChangedStatus(); break;
					default: continue;
				}
				s.Time = UnixTime.FromMs(long.Parse(e.GetAttribute("time")));
				list.Add(s);
			}
			return list.ToArray();
		}

		static string Ids(Guid[] ids)
		{
			StringBuilder sb = new StringBuilder("<ids>");
			foreach (Guid id in ids)
				sb.Append(XmlCall.Arg("id", id));
			return sb.Append("</ids>").ToString();
		}

		static DeviceStatusBase Device(DeviceStatusBase d, XmlElement e)
		{
			d.DeviceId = new Guid(e.GetAttribute("device"));
			d.Enabled = Flag(e, "enabled");
			d.Started = Flag(e, "started");
			d.Error = Flag(e, "error");
			return d;
		}

		static bool Flag(XmlElement e, string name)
		{
			string v = e.GetAttribute(name).ToLowerInvariant();
			return v == "1" || v == "true" || v == "yes";
		}

		static IOState State(XmlElement e)
		{
			return (IOState)Enum.Parse(typeof(IOState), e.GetAttribute("state"), true);
		}
	}

	public class StatusBase
	{
		public DateTime Time;
	}

	public class EventStatus : StatusBase
	{
		public Guid EventId;
		public Guid SourceId;
		public long SequenceNo;
	}

	public class DeviceStatusBase : StatusBase
	{
		public Guid DeviceId;
		public bool Enabled;
		public bool Started;
		public bool Error;
	}

	public class CameraDeviceStatus : DeviceStatusBase
	{
	}

	public class InputDeviceStatus : DeviceStatusBase
	{
		public IOState State;
	}

	public class OutputDeviceStatus : DeviceStatusBase
	{
		public IOState State;
	}

	public class ConfigurationChangedStatus : StatusBase
	{
	}

	public enum IOState
	{
		Inactive,
		Active
	}
}
