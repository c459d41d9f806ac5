/*
 * The remoting contract between clients and the server: what a client may call on the object the
 * server publishes as "Command" (ServerProxy.TcpRemotingPort).
 */
using System;
using System.Collections;
using System.Drawing;
using System.Security.Principal;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Shared.Command;

namespace VideoOS.Central.ServerAPI
{
	/// <summary>
	/// Calls reach the server over TCP remoting, so every argument and result must be serializable
	/// or itself remotable; most calls carry the caller's SessionId.
	/// </summary>
	public interface ICommand
	{
		ServerResponse execute(ServerRequest serverRequest, Guid SessionId);
		/// <summary>
		/// The two getObject overloads differ only in whether the id is given as text or as a
		/// number.
		/// </summary>
		object getObject(Type type, string id, Guid SessionId);
		object getObject(Type type, int id, Guid SessionId);
		void setMsgFilter(string msg, bool check, Guid SessionId);
		ArrayList getAllObjects(Type type, string id, Guid SessionId);
		void saveObject(Type type, string id, object obj, Guid SessionId);
		bool deleteObject(Type type, string id1, string id2, Guid SessionId);
		void deleteHost(Guid guid, Guid SessionId);
		/// <summary>
		/// Unlike most calls, newAlarmEntry, getMapChilds, the getImage overloads,
		/// getBookmarkImage, Log and getUserSelection take no SessionId.
		/// </summary>
		void newAlarmEntry(long id, string description, AlarmInfo.stateEnum newState, string newOwner, string author, int priority);
		void updateMap(string name, string parent, string id, Color color, string background, Guid SessionId);
		ArrayList getMapChilds(string id);
		ArrayList getCameraList(string mapId, Guid SessionId);
		ArrayList getCameraListForHost(Guid guid, Guid SessionId);
		/// <summary>
		/// The three getImage forms pick an image by guid, cameraId and ticks, by one alarm id, or
		/// by a list of alarm ids, and each answers with one ImageResponse.
		/// </summary>
		ImageResponse getImage(Guid guid, string cameraId, long ticks);
		ImageResponse getImage(long alarmId);
		ImageResponse getImage(ArrayList alarmIds);
		ImageResponse getBookmarkImage(BookmarkId bookmarkId);
		void Log(object logEntry);
		ArrayList getUserSelection();
		void updateUserSelection(ArrayList userChoice);
		ArrayList checkImageServerConfig(object obj);
		Guid roleModify(Guid id, string func, string parm, CentralRole centralRoleUpdate, Guid SessionId);
		/// <summary>
		/// getAllowedUserList takes either one id or a Hashtable of sources; groupsToo is passed
		/// the same way to both.
		/// </summary>
		ArrayList getAllowedUserList(string someId, bool groupsToo);
		ArrayList getAllowedUserList(Hashtable sources, bool groupsToo);
		string userLogin(IPrincipal principal, Guid SessionId, bool isLocalAdmin);
		string getDisplayName(Guid SessionId);
		void userLogout(Guid SessionId);
		ArrayList buildBaseInfo(Guid SessionId);
		void close();
	}
}
