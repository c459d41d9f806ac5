/*
 * Stand-in for DecodeManaged, the managed wrapper of the maker's native video decoder (Server.cs
 * starts and ends it with the service). Nothing here decodes video, so both calls do nothing.
 */
namespace DecodeManaged
{
	public class ManagedWrapper
	{
		public static void minitialize()
		{
		}

		public static void mterminate()
		{
		}
	}
}
