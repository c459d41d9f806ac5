/*
 * The requests a client sends through Command.execute and the answers it gets. ServerRequest
 * names the job by number (request) and carries its argument; ServerResponse returns the client's
 * own response number and correlation id with the result.
 */
using System;
using System.Collections;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Info;

namespace VideoOS.Central.Shared.Command
{
	[Serializable]
	public class ServerRequest
	{
		public int request;
		public int response;
		public int correlationId;
		public string idString;
		public long idLong;
		public object obj;
	}

	[Serializable]
	public class ServerResponse
	{
		public int response;
		public object obj;
		public int correlationId;

		public ServerResponse(int response, object obj, int correlationId)
		{
			this.response = response;
			this.obj = obj;
			this.correlationId = correlationId;
		}
	}

	/// <summary>
	/// A client's poll: what changed since its last update (UTC ticks), and what it shows now.
	/// </summary>
	[Serializable]
	public class StatusContentRequest
	{
		public long since;
		public string activeCameraId;
		public string activeHostId;
		public string[] currMapId;
	}

	/// <summary>
	/// The answer to a poll. The flags tell the client which of its views to fetch again;
	/// objectsToUpdate holds changed objects sent along (map drawings, folders, priorities, ...).
	/// </summary>
	[Serializable]
	public class StatusContentResponse
	{
		public long thisUpdate;
		public bool host;
		public bool serverHiarchy;
		public bool mapHiarchy;
		public bool userHiarchy;
		public bool roleHiarchy;
		public bool alarmDefinitions;
		public bool destinations;
		public bool plugInChanged;
		public bool timeProfileChanged;
		public bool redisplayAlarms;
		public BaseItem item;
		public ServerSessionInfo serverSessionInfo;
		public ArrayList alarms;
		public int alarmsPending;
		public ArrayList changedMaps;
		public int mapCount;
		public ArrayList removeAlarms;
		public ArrayList reservedAlarms;
		public Hashtable info;
		public ArrayList objectsToUpdate = new ArrayList();
	}

	/// <summary>
	/// Video of a device, or of an alarm's cameras; live or from the alarm's time. windowId names
	/// a video destination when the video goes to a matrix.
	/// </summary>
	[Serializable]
	public class LiveVideoRequest
	{
		public long alarmId;
		public string deviceId;
		public bool live;
		public string windowId;
	}

	[Serializable]
	public class LiveVideoResponse
	{
		public ImageServerInfo[] list;
		public bool live;
		/// <summary>
		/// Local ticks to play from; 0 for live.
		/// </summary>
		public long start;
		public string windowId;
		public AlarmInfo ai;
		public int imageQuality;
		public int frameRate;

		public LiveVideoResponse(ImageServerInfo[] list, bool live, long start, string windowId, AlarmInfo ai, int imageQuality, int frameRate)
		{
			this.list = list;
			this.live = live;
			this.start = start;
			this.windowId = windowId;
			this.ai = ai;
			this.imageQuality = imageQuality;
			this.frameRate = frameRate;
		}
	}

	/// <summary>
	/// Where and how a client reaches a camera's video itself.
	/// </summary>
	[Serializable]
	public class ImageServerInfo
	{
		public string description;
		public string url;
		public string user;
		public string password;
		public string engineName;
		/// <summary>
		/// url is a command service, which the client logs in to for a token.
		/// </summary>
		public bool commandService;
		public string cameraId;
		public string cameraName;
		public Guid cameraGuid;
		public Hashtable properties;

		public ImageServerInfo(string description, string url, string user, string password, string engineName, bool commandService,
			string cameraId, string cameraName, Guid cameraGuid)
		{
			this.description = description;
			this.url = url;
			this.user = user;
			this.password = password;
			this.engineName = engineName;
			this.commandService = commandService;
			this.cameraId = cameraId;
			this.cameraName = cameraName;
			this.cameraGuid = cameraGuid;
		}
	}

	/// <summary>
	/// A camera's current image, by the camera's address; ix1 and ix2 are the client's own marks.
	/// </summary>
	[Serializable]
	public class ImageViaIPRequest
	{
		public string IP;
		public int ix1;
		public int ix2;
	}

	[Serializable]
	public class ImageViaIPResponse
	{
		public string IP;
		public int ix1;
		public int ix2;
		public byte[] image;
		public ArrayList headers;

		public ImageViaIPResponse(string ip, int ix1, int ix2, byte[] image, ArrayList headers)
		{
			IP = ip;
			this.ix1 = ix1;
			this.ix2 = ix2;
			this.image = image;
			this.headers = headers;
		}
	}

	[Serializable]
	public class ImageResponse
	{
		public long alarmId;
		public byte[] image;
		public ArrayList headers;

		public ImageResponse(long alarmId, byte[] image, ArrayList headers)
		{
			this.alarmId = alarmId;
			this.image = image;
			this.headers = headers;
		}
	}

	[Serializable]
	public class AlarmAndDetailResponse
	{
		public AlarmInfo ai;
		/// <summary>
		/// The alarm's history lines.
		/// </summary>
		public ArrayList details;

		public AlarmAndDetailResponse(AlarmInfo ai, ArrayList details)
		{
			this.ai = ai;
			this.details = details;
		}
	}

	[Serializable]
	public class ActivateOutputRequest
	{
		public ItemID itemID;
	}
}
