/*
 * Stand-in for the maker's VideoOS.Common.CommandApi library: the client proxy of a management or
 * recording server's command service (used by StatusSessionServer, StatusSessionRecorder via
 * RecorderStatusServiceCentral, and the image server clients). It does not answer by itself: each
 * call goes over HTTP to the server named by ServerUrl (or by host and port) with a plain XML body
 * of our own (transport: see Protocols.cs) and returns what that server answers. Calls after Login
 * carry the login token; calls about one device (camera, output) also carry the id of the recorder
 * that has it, found in the configuration given to SetLookupConfiguration (a device not found there
 * throws). Methods and arguments:
 *   Login                <instance/>        -> <result><token/><ttl>{seconds}</ttl></result>
 *   GetConfiguration                         -> the configuration (see CommandDataContracts.cs)
 *   GetSmartClientVersion                    -> <result>{version}</result>
 *   JPEGGetAt / JPEGGetAtOrAfter  <recorder/><camera/><time>{Unix ms}</time>
 *                                            -> <result time="{Unix ms}">{base64 JPEG}</result>, or an empty <result/>
 *   EventTrigger         <event/>
 *   OutputTrigger        <recorder/><output/><duration>{ms}</duration>
 *   PresetMoveTo         <recorder/><camera/><preset>{name}</preset>
 *   PTZSendDriverCommand <recorder/><camera/><command/><args><axis name= movement= speed= auto=/>..</args>
 */
using System;
using System.Net;
using System.Threading;
using System.Xml;
using VideoOS.Common.CommandApi.CommandDataContracts;
using VideoOS.Common.Integration.Drivers;
using VideoOS.Common.Protocols;
using VideoOS.Common.Proxy.Recorder;
using VideoOS.Common.Proxy.Recorder.Status;
using VideoOS.Common.Proxy.Server;
using VideoOS.Common.Util;

namespace VideoOS.Common.CommandApi
{
	public class LoginResult
	{
		public TimeSpan SessionTimeToLive;
	}

	public class CommandService
	{
		ConfigurationInfo lookup;

		public CommandService()
		{
		}

		public CommandService(string host, string port, NetworkCredential credential)
		{
			ServerUrl = "http://" + host + ":" + port + "/servercommandservice/servercommandservice.asmx";
			Credentials = credential;
		}

		public string ServerUrl { get; set; }
		public ICredentials Credentials { get; set; }
		public string LoginToken { get; private set; }

		XmlElement Call(string method, string args)
		{
			return XmlCall.Invoke(ServerUrl, Credentials, method, LoginToken, args);
		}

		public LoginResult Login(Guid instanceId)
		{
			XmlElement r = XmlCall.Invoke(ServerUrl, Credentials, "Login", null, XmlCall.Arg("instance", instanceId));
			LoginToken = r["token"].InnerText;
			return new LoginResult { SessionTimeToLive = TimeSpan.FromSeconds(long.Parse(r["ttl"].InnerText)) };
		}

		public ConfigurationInfo GetConfiguration()
		{
			return ConfigurationXml.Read(Call("GetConfiguration", ""));
		}

		public void SetLookupConfiguration(ConfigurationInfo configuration)
		{
			lookup = configuration;
		}

		/// <summary>Null when the recorder is not in the lookup configuration.</summary>
		public RecorderStatusService GetRecorderStatusService(Guid recorderId)
		{
			if (lookup != null)
				foreach (RecorderInfo ri in lookup.Recorders)
					if (ri.RecorderId == recorderId)
						return new RecorderStatusService(ServerUrl, Credentials, recorderId);
			return null;
		}

		public string GetSmartClientVersion()
		{
			return Call("GetSmartClientVersion", "").InnerText;
		}

		public JPEGData JPEGGetAt(Guid cameraGuid, DateTime time)
		{
			return Jpeg("JPEGGetAt", cameraGuid, time);
		}

		public JPEGData JPEGGetAtOrAfter(Guid cameraGuid, DateTime time)
		{
			return Jpeg("JPEGGetAtOrAfter", cameraGuid, time);
		}

		JPEGData Jpeg(string method, Guid cameraGuid, DateTime time)
		{
			XmlElement r = Call(method, Recorder(cameraGuid) + XmlCall.Arg("camera", cameraGuid) + XmlCall.Arg("time", UnixTime.ToMs(time)));
			if (r.InnerText.Length == 0)
				return null;
			return new JPEGData { Data = Convert.FromBase64String(r.InnerText), Time = UnixTime.FromMs(long.Parse(r.GetAttribute("time"))) };
		}

		public void EventTrigger(Guid eventId)
		{
			Call("EventTrigger", XmlCall.Arg("event", eventId));
		}

		public void OutputTrigger(Guid outputId, TimeSpan duration)
		{
			Call("OutputTrigger", Recorder(outputId) + XmlCall.Arg("output", outputId) + XmlCall.Arg("duration", (long)duration.TotalMilliseconds));
		}

		public void PresetMoveTo(Guid cameraGuid, string preset)
		{
			Call("PresetMoveTo", Recorder(cameraGuid) + XmlCall.Arg("camera", cameraGuid) + XmlCall.Arg("preset", preset));
		}

		/// <summary>
		/// Sent on a pool thread; its outcome would go to a completion event that nobody here
		/// subscribes to, so it is dropped. A camera missing from the lookup throws at once.
		/// </summary>
		public void AsyncPTZSendDriverCommand(Guid cameraGuid, PTZArgs args, string command, object userState)
		{
			string body = Recorder(cameraGuid) + XmlCall.Arg("camera", cameraGuid) + XmlCall.Arg("command", command) + "<args>" + args.ToXml() + "</args>";
			ThreadPool.QueueUserWorkItem(delegate
			{
				try { Call("PTZSendDriverCommand", body); }
				catch (Exception) { }
			});
		}

		/// <summary>The recorder argument for a device, from the lookup configuration.</summary>
		string Recorder(Guid deviceId)
		{
			if (lookup != null)
				foreach (RecorderInfo ri in lookup.Recorders)
					if (Has(ri.Cameras, deviceId) || Has(ri.Inputs, deviceId) || Has(ri.Outputs, deviceId))
						return XmlCall.Arg("recorder", ri.RecorderId);
			throw new InvalidOperationException("Device " + deviceId + " is not in the lookup configuration");
		}

		static bool Has(DeviceInfo[] devices, Guid id)
		{
			return devices != null && Array.Exists(devices, d => d.DeviceId == id);
		}
	}
}
