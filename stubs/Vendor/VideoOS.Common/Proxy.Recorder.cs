/*
 * Stand-in for the maker's VideoOS.Common.Proxy.Recorder classes: the recorder command proxy
 * (only declared as a field by ImageServerClientAD and StatusSessionRecorder, never called) and the
 * JPEG answer of CommandService.JPEGGetAt/JPEGGetAtOrAfter.
 */
using System;

namespace VideoOS.Common.Proxy.Recorder
{
	public class RecorderCommandService
	{
	}

	public class JPEGData
	{
		public byte[] Data;
		/// <summary>The image's own time, UTC.</summary>
		public DateTime Time;
	}
}
