/*
 * Contract for a client of one image server: connection state and credentials, configuration
 * lists, image fetches for alarms and bookmarks, and triggers for events, outputs and PTZ actions.
 * ImageServerClientAD implements it.
 */
using System;
using System.Collections;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Alarm;

namespace VideoOS.Central.Server
{
	internal interface IImageServerClient
	{
		ArrayList CameraConfig {get;}

		ArrayList CameraNames {get;}

		ArrayList CameraNamesOnSlaves {get;}

		ArrayList SlaveAddr {get;}

		ArrayList DeviceMappings {get;}

		bool Closing {get;}
		bool ConfigInProgress {get;}
		string Address {get;}
		int PortNumber {get;}
		string User {get;set;}
		string Password {get;set;}
		string EngineName {get;set;}
		Guid ServerGuid {get;}
		ConfigHost.ServerType ServerType { get;}
		bool IsConnected {get;}

		void RefreshConfig();
		void requestImage(AlarmInfo ai);
		void requestImage(AlarmInfo ai, string cameraGuid, DateTime time);
		// blocking call to get the config from the server
		void WaitForConfig();
		ImageServerInfo GetImageServerInfo();
		/// <summary>
		/// Returns the image bytes or null; head receives the response header lines when a full
		/// response arrives.
		/// </summary>
		byte[] GetImage(string cameraId, string cameraName, long ticks, out ArrayList head);
		void ActivateEvent(Guid eventId);
		void ActivatePTZauxEvent(Guid cameraGuid, int aux, OnOffState state);
		void ActivatePTZEvent(Guid cameraGuid, string preset);

		// cleanup
		void Close();
	}
}
