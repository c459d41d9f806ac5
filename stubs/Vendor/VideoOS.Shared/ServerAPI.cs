/*
 * Stand-in for the maker's VideoOS.Shared.ServerAPI library: the object model of a management or
 * recording server's configuration, built from the configuration a CommandService got
 * (StatusSessionServer, ImageServerClientServer) or from an image server's systeminfo.xml document
 * (ImageServerClientBasic, ImageServerClientAD; read as described in ServerAPIHelper.cs).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using VideoOS.Common.Proxy.Server;

namespace VideoOS.Shared.ServerAPI
{
	public class ServerConfiguration
	{
		readonly ConfigurationInfo info;
		readonly Recorder[] recorders;

		public ServerConfiguration(XmlDocument configuration)
			: this(VideoOS.Common.ServerAPIHelper.SystemInfoXml.Read(configuration))
		{
		}

		public ServerConfiguration(ConfigurationInfo configuration)
		{
			info = configuration;
			recorders = Array.ConvertAll(configuration.Recorders, r => new Recorder(r));
		}

		public ConfigurationInfo RawProxy { get { return info; } }
		public Recorder[] Recorders { get { return recorders; } }

		public ReadOnlyCollection<Speaker> GetSpeakers(Guid recorderId)
		{
			return Devices(recorderId, r => r.Speakers, d => new Speaker());
		}

		public ReadOnlyCollection<Microphone> GetMicrophones(Guid recorderId)
		{
			return Devices(recorderId, r => r.Microphones, d => new Microphone());
		}

		ReadOnlyCollection<T> Devices<T>(Guid recorderId, Func<RecorderInfo, DeviceInfo[]> of, Converter<DeviceInfo, T> make)
		{
			List<T> list = new List<T>();
			foreach (RecorderInfo r in info.Recorders)
				if (r.RecorderId == recorderId && of(r) != null)
					list.AddRange(Array.ConvertAll(of(r), make));
			return list.AsReadOnly();
		}
	}

	public class Recorder
	{
		internal Recorder(RecorderInfo r)
		{
			RecorderId = r.RecorderId;
			Name = r.Name;
			Description = r.Description;
			TimeZoneName = r.TimeZoneName;
			WebServerUri = r.WebServerUri == null ? null : new Uri(r.WebServerUri);
			Cameras = Array.ConvertAll(r.Cameras ?? new CameraInfo[0], c => new Camera(c));
			Inputs = Array.ConvertAll(r.Inputs ?? new InputInfo[0], i => new Input { DeviceId = i.DeviceId, Name = i.Name });
			Outputs = Array.ConvertAll(r.Outputs ?? new OutputInfo[0], o => new Output { DeviceId = o.DeviceId, Name = o.Name });
		}

		public Guid RecorderId { get; private set; }
		public string Name { get; private set; }
		public string Description { get; private set; }
		public string TimeZoneName { get; private set; }
		public Uri WebServerUri { get; private set; }
		public Camera[] Cameras { get; private set; }
		public Input[] Inputs { get; private set; }
		public Output[] Outputs { get; private set; }
	}

	public class Camera
	{
		internal Camera(CameraInfo c)
		{
			DeviceId = c.DeviceId;
			Name = c.Name;
			PtzSettings = new PtzSettings(c);
			IpixSettings = new IpixSettings { IpixEnabled = c.IpixEnabled };
		}

		public Guid DeviceId { get; private set; }
		public string Name { get; private set; }
		public PtzSettings PtzSettings { get; private set; }
		public IpixSettings IpixSettings { get; private set; }
	}

	public class PtzSettings
	{
		readonly CameraInfo camera;

		internal PtzSettings(CameraInfo c)
		{
			camera = c;
			Presets = c.Presets == null ? null : Array.ConvertAll(c.Presets, p => new Preset { Name = p });
		}

		public bool PtzEnabled { get { return camera.PtzEnabled; } }
		public bool IsCenterOnPositionInViewSupported { get { return camera.CenterOnPositionInView; } }
		public bool IsPtzCenterAndZoomToRectangleSupported { get { return camera.CenterAndZoomToRectangle; } }
		public Preset[] Presets { get; private set; }

		/// <summary>Null when the camera does not support the axis ("pan", "tilt" or "zoom").</summary>
		public Capability GetCapability(string axis)
		{
			string mode = axis == "pan" ? camera.Pan : axis == "tilt" ? camera.Tilt : axis == "zoom" ? camera.Zoom : null;
			return mode == null ? null : new Capability { Absolute = mode == "absolute", Relative = mode == "relative" };
		}
	}

	public class IpixSettings
	{
		public bool IpixEnabled { get; internal set; }
	}

	public class Capability
	{
		public bool Absolute { get; internal set; }
		public bool Relative { get; internal set; }
	}

	public class Preset
	{
		public string Name { get; internal set; }
	}

	public class Input
	{
		public Guid DeviceId { get; internal set; }
		public string Name { get; internal set; }
	}

	public class Output
	{
		public Guid DeviceId { get; internal set; }
		public string Name { get; internal set; }
	}

	public class Speaker
	{
	}

	public class Microphone
	{
	}
}
