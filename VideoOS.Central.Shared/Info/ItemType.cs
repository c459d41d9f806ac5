/*
 * The kinds of item the server knows. Map positions are saved with the number of their type, so
 * the numbers stay as they are. The name is the item's classification in the event server
 * protocol, the configuration file and the ALARMS table (Shared.Util.Convert).
 */
using System;

namespace VideoOS.Central.Shared.Info
{
	public enum ItemType
	{
		Camera = 1,
		Server = 2,
		Input = 3,
		Output = 4,
		Event = 5,
		Microphone = 6,
		Speaker = 7,
		Map = 8,
		ServerLink = 10,
		PlugInItem = 12,
		CameraEvent = 13,
		AudioOutput = 14,
		Folder = 15,
		ExternalEvent = 16,
		Device = 17,
		Cluster = 18,
		AlarmDefinition = 19
	}
}
