/*
 * Stand-in for the maker's VideoOS.Common.Proxy.Server data classes: the configuration a
 * management or recording server gives its clients (CommandService.GetConfiguration). Read by
 * StatusSessionServer/StatusSessionRecorder/ImageServerClientServer, and turned into the
 * VideoOS.Shared.ServerAPI model by ServerConfiguration. Besides the members the callers read, the
 * classes carry what ServerConfiguration needs (names, description, time zone, web server URI, PTZ).
 */
using System;

namespace VideoOS.Common.Proxy.Server
{
	public class ConfigurationInfo
	{
		public RecorderInfo[] Recorders;
		public EventTypeInfo[] EventTypes;
	}

	public class RecorderInfo
	{
		public Guid RecorderId;
		public string Name;
		/// <summary>Null when the server reports none (the callers skip such recorders).</summary>
		public string Description;
		public string TimeZoneName;
		public string WebServerUri;
		public CameraInfo[] Cameras;
		public InputInfo[] Inputs;
		public OutputInfo[] Outputs;
		public DeviceInfo[] Microphones;
		public DeviceInfo[] Speakers;
	}

	public class DeviceInfo
	{
		public Guid DeviceId;
		public string Name;
	}

	public class CameraInfo : DeviceInfo
	{
		public bool PtzEnabled;
		public bool IpixEnabled;
		public bool CenterOnPositionInView;
		public bool CenterAndZoomToRectangle;
		/// <summary>Per axis "absolute", "relative" or null (axis not supported).</summary>
		public string Pan, Tilt, Zoom;
		public string[] Presets;
	}

	public class InputInfo : DeviceInfo
	{
	}

	public class OutputInfo : DeviceInfo
	{
	}

	public class EventTypeInfo
	{
		public Guid EventTypeId;
		public string Name;
	}
}
