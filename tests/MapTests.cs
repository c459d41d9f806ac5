/*
 * Drives the running server's map features through two clients: the remoting ICommand proxy for
 * maps and item positions, and a WCF IMapCommand channel for visual elements. The constructor logs
 * a fresh session in. Dispose deletes the host under the server guid, logs out and kills the
 * StandInServer process if one was started. Map-service tests first call Token, which registers a
 * recorder host and returns the token every service call needs. Several tests stop or restart the
 * fixture to check what survives in the stored configuration.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using VideoOS.Central.Server;
using VideoOS.Central.ServerAPI;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Info;
using VideoOS.Common.CommandApi;
using Xunit;

namespace Central.Tests
{
	/// <summary>
	/// Maps over remoting (Command) and the map service's visual elements over WCF (MapCommand) on the
	/// started server; the map service's tokens come from the recorder stand-in (StandInServer recorder),
	/// started as a process on a free port for each test.
	/// </summary>
	[Collection("Server")]
	public class MapTests : IDisposable
	{
		readonly ServerFixture fixture;
		readonly ICommand command;
		/// <summary>
		/// session is this test's remoting login. Token registers the host under server, and
		/// Dispose calls deleteHost with it in every test, whether or not a host was registered.
		/// </summary>
		readonly Guid session = Guid.NewGuid(), server = Guid.NewGuid();
		readonly string dir = Path.Combine(Path.GetTempPath(), "central-map-" + Guid.NewGuid().ToString("N"));
		Process standIn;
		/// <summary>
		/// Kept so the invalid-token test can name the same address as the real recorder.
		/// </summary>
		int standInPort;

		public MapTests(ServerFixture fixture)
		{
			this.fixture = fixture;
			// Channel names are unique in an AppDomain and registering the same name twice throws,
			// so only the first instance registers it.
			if (ChannelServices.GetChannel("testclient") == null)
			{
				Hashtable props = new Hashtable();
				props["name"] = "testclient";
				ChannelServices.RegisterChannel(new TcpClientChannel(props, null), false);
			}
			command = (ICommand)Activator.GetObject(typeof(ICommand), "tcp://localhost:" + ServerProxy.TcpRemotingPort + "/Command");
			command.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), session, true);
		}

		public void Dispose()
		{
			command.deleteHost(server, session);
			command.userLogout(session);
			if (standIn != null && !standIn.HasExited)
				standIn.Kill();
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}

		/// <summary>
		/// Sends a numbered request and returns the reply's obj. Callers cast it by request: 1
		/// gives a MapInfo or null, 4 a MapDrawResponse, and 107 an ArrayList whose first entry is
		/// the root MapInfo.
		/// </summary>
		object Execute(int request, string id)
		{
			ServerRequest r = new ServerRequest();
			r.request = request;
			r.idString = id;
			return command.execute(r, session).obj;
		}

		string NewMap(string name, string parent)
		{
			// saveObject gives back no id, so the new map is found by name among the parent's
			// children. Names carry the session guid so they stay unique across tests, and null is
			// returned if none matches.
			command.saveObject(typeof(MapInfo), "", new MapInfo(name, parent, "", Color.Green, null, null, 0), session);
			foreach (string id in command.getMapChilds(parent))
				if (((MapInfo)Execute(1, id)).name == name)
					return id;
			return null;
		}

		object ItemStatus(string method, params object[] args)
		{
			// GetItemStatus and the methods called on its result are non-public. The second lookup
			// searches only non-public instance methods.
			object itemStatus = typeof(Server).GetMethod("GetItemStatus", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(fixture.Server, null);
			return itemStatus.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(itemStatus, args);
		}

		/// <summary>A camera report as the event path gives it to ItemStatus (no engine: no event stored).</summary>
		void CameraReport(string id, string status)
		{
			// initCamera takes positional arguments; the id is passed twice, and the display name
			// is "Door " followed by the id.
			ItemStatus("initCamera", Guid.Empty, "site", false, "Camera", id, "Door " + id, status, "", null, id, DateTime.UtcNow, null, Guid.Empty, 0);
		}

		[Fact]
		public void MapsAreCreatedNestedDrawnMovedAndDeleted()
		{
			string site = NewMap("Site " + session, "root");
			string floor = NewMap("Floor " + session, site);
			Assert.Equal(site, ((MapInfo)Execute(1, floor)).parent);
			// The first entry is the root, whose children are keyed by map id, so the floor must
			// sit under the site's entry.
			MapInfo tree = (MapInfo)((ArrayList)Execute(107, null))[0];
			Assert.True(((MapInfo)tree.children[site]).children.ContainsKey(floor));
			MapDrawResponse draw = (MapDrawResponse)Execute(4, site);
			Assert.Equal(ItemType.Map, ((MapObjectPosition)draw.mapObjectPositions[floor]).itemID.TypeOfID);
			Assert.Equal("Floor " + session, ((MapInfo)draw.mapInfos[floor]).name);

			// Renaming with parent root moves the floor out of the site, so it is then listed
			// under root and not under the site.
			command.updateMap("Roof " + session, "root", floor, Color.Red, null, session);
			Assert.Equal("Roof " + session, ((MapInfo)Execute(1, floor)).name);
			Assert.DoesNotContain(floor, command.getCameraList(site, session).ToArray());
			Assert.Contains(floor, command.getCameraList("root", session).ToArray());

			// Children go first, because a map that still holds a child or item is not deleted.
			Assert.True(command.deleteObject(typeof(string), "MAP", floor, session));
			Assert.True(command.deleteObject(typeof(string), "MAP", site, session));
			Assert.Null(Execute(1, site));
			Assert.DoesNotContain(site, command.getCameraList("root", session).ToArray());
		}

		[Fact]
		public void AMapCannotBeItsOwnParent()
		{
			string site = NewMap("Site " + session, "root");
			// Both the parent and the third argument are the site, and the name check shows the
			// site was not overwritten.
			command.saveObject(typeof(MapInfo), "", new MapInfo("Loop", site, site, Color.Green, null, null, 0), session);
			Assert.Equal("Site " + session, ((MapInfo)Execute(1, site)).name);
			command.deleteObject(typeof(string), "MAP", site, session);
		}

		[Fact]
		public void ItemsArePlacedMovedAndRemovedAndAnEventColoursTheMapsThatHoldThem()
		{
			string camera = "cam-" + session;
			CameraReport(camera, "Enabled");
			string site = NewMap("Site " + session, "root");
			string floor = NewMap("Floor " + session, site);
			// The second save for the same camera on the same map replaces the position: the draw
			// shows x = 50, and one delete later leaves the floor empty.
			command.saveObject(typeof(MapObjectPosition), "", new MapObjectPosition(floor, new ItemID(ItemType.Camera, camera), 10, 20, "door"), session);
			command.saveObject(typeof(MapObjectPosition), "", new MapObjectPosition(floor, new ItemID(ItemType.Camera, camera), 50, 20, "door"), session);
			MapDrawResponse draw = (MapDrawResponse)Execute(4, floor);
			Assert.Equal(50, ((MapObjectPosition)draw.mapObjectPositions[camera]).x);
			Assert.Equal("1A", ((BaseInfo)draw.baseInfos[camera]).statusView);
			// The site's code is the camera's plus a trailing letter, which turns from Y to N once
			// the floor holds no item.
			Assert.Equal("1AY", ((MapInfo)Execute(1, site)).status);

			// A new report for the same id changes the stored camera, and both maps that hold it
			// follow.
			CameraReport(camera, "Not Responding");
			Assert.Equal("4AY", ((MapInfo)Execute(1, floor)).status);
			Assert.Equal("4AY", ((MapInfo)Execute(1, site)).status);

			command.deleteObject(typeof(MapObjectPosition), floor, camera, session);
			Assert.Empty(command.getCameraList(floor, session));
			Assert.Equal("1AN", ((MapInfo)Execute(1, site)).status);
			command.deleteObject(typeof(string), "MAP", floor, session);
			command.deleteObject(typeof(string), "MAP", site, session);
			// The camera was added straight to ItemStatus, so it is removed there.
			ItemStatus("DeleteItem", camera, "test");
		}

		[Fact]
		public void AMapWithChildrenOrItemsIsNotDeletedAndItsItemsAreSaved()
		{
			string site = NewMap("Site " + session, "root");
			string floor = NewMap("Floor " + session, site);
			// The camera id was never reported, yet its position alone blocks deleting the floor,
			// and the floor blocks deleting the site.
			command.saveObject(typeof(MapObjectPosition), "", new MapObjectPosition(floor, new ItemID(ItemType.Camera, "cam-" + session), 10, 20, "door"), session);
			Assert.False(command.deleteObject(typeof(string), "MAP", site, session));
			Assert.False(command.deleteObject(typeof(string), "MAP", floor, session));

			// The configuration file is read while the server is down and must already hold the
			// position; the session logs in again after Start.
			fixture.Stop();
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(fixture.Root, "config", VideoOS.Central.Util.CentralConstants.ConfigFileName + ".xml"));
			fixture.Start();
			command.userLogin(new GenericPrincipal(new GenericIdentity("tester"), new string[0]), session, true);
			Assert.Equal("door", config.SelectSingleNode("//map[mapId='" + floor + "']/objectPosition/attr").InnerText);

			command.deleteObject(typeof(MapObjectPosition), floor, "cam-" + session, session);
			Assert.True(command.deleteObject(typeof(string), "MAP", floor, session));
			Assert.True(command.deleteObject(typeof(string), "MAP", site, session));
		}

		// ---- the map service (WCF)

		static IMapCommand MapService()
		{
			// Returns a new channel on each call, so callers take a fresh one after every restart.
			return new ChannelFactory<IMapCommand>(new BasicHttpBinding(), new EndpointAddress("http://localhost:22331/Central/MapService")).CreateChannel();
		}

		static readonly Guid mapType = new Guid("da39f4ca-20fc-48ab-82cf-8508bbb7e67a"), cameraType = new Guid("b1e26e7d-2d8e-4ad0-93b1-7d19430d0e2c");

		/// <summary>
		/// Owner and relation are always typed as maps, whatever the element's own type, and both
		/// the display XML and the name come from name.
		/// </summary>
		static VisualElement Element(Guid type, string owner, string relation, string name, Bounds bounds)
		{
			TypeID id = new TypeID();
			id.Type = type;
			TypeID ownerId = null, relationId = null;
			if (owner != null)
			{
				ownerId = new TypeID();
				ownerId.ID = owner;
				ownerId.Type = mapType;
			}
			if (relation != null)
			{
				relationId = new TypeID();
				relationId.ID = relation;
				relationId.Type = mapType;
			}
			return new VisualElement(id, ownerId, relationId, "<display name=\"" + name + "\"/>", name, bounds);
		}

		/// <summary>
		/// Worked example: Gps(50, 10, 10) spans latitude 50 to 60 and longitude 10 to 20. That
		/// area holds the site at 55, 12 but not the floor at 80, 80 or the point at 70, 70.
		/// </summary>
		static Bounds Gps(double latitude, double longitude, double size)
		{
			Bounds b = new Bounds();
			b.UpperLeftOrCenterPosition = new Position();
			b.UpperLeftOrCenterPosition.Latitude = latitude;
			b.UpperLeftOrCenterPosition.Longitude = longitude;
			b.LowerRightPosition = new Position();
			b.LowerRightPosition.Latitude = latitude + size;
			b.LowerRightPosition.Longitude = longitude + size;
			b.LowerRightPosition.Altitude = 1;
			b.IsRealGPS = true;
			return b;
		}

		/// <summary>
		/// Starts the recorder stand-in, configures it as a management server and logs in there: the token
		/// the map service checks with it.
		/// </summary>
		string Token()
		{
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "recorder.xml"), "<recorderdata sessionminutes=\"60\" version=\"1\"><user name=\"admin\" password=\"secret\"/></recorderdata>");
			// Port 0 makes the OS choose a free port, and the listener stops at once so the
			// recorder process can bind it.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			standInPort = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/StandInServer/bin/Debug/net48/StandInServer.exe"));
			standIn = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" recorder " + standInPort + " recorder.xml .")
				{ UseShellExecute = false, WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
			// Blocks until the process prints its first line, which must report that it listens,
			// before the login connects.
			Assert.Contains("listening", standIn.StandardOutput.ReadLine());
			CommandService login = new CommandService("127.0.0.1", standInPort.ToString(), new NetworkCredential("admin", "secret"));
			login.Login(Guid.NewGuid());
			// The recorder is registered as a master server host under the server guid, with both
			// ports set to its own port.
			command.saveObject(typeof(ConfigHost), server.ToString(), new ConfigHost(server, "127.0.0.1", "admin", "secret", standInPort.ToString(),
				"admin", "secret", standInPort.ToString(), false, "", ConfigHost.ServerType.MasterServer, ""), session);
			return login.LoginToken;
		}

		[Fact]
		public void ElementsAreCreatedUpdatedKeptOverARestartAndDeletedWithTheirChildren()
		{
			string token = Token();
			IMapCommand map = MapService();
			VisualElement site = map.CreateObject(token, Element(mapType, null, null, "Site", null));
			VisualElement door = map.CreateObject(token, Element(cameraType, site.ID.ID, null, "Door", null));
			door.Name = "Front door";
			map.UpdateObject(token, door, false);

			// Both the site and the renamed child must come back from what the service stored.
			fixture.Restart();
			map = MapService();
			Assert.Equal("<display name=\"Site\"/>", map.GetObject(token, site.ID.ID, null).DisplayXML);
			VisualElement[] onSite = map.GetAllObjectsOnVisualElement(token, site.ID.ID);
			Assert.Equal("Front door", Assert.Single(onSite).Name);

			// After the cascading delete nothing remains on the site, and looking it up faults
			// with InvalidID rather than returning null.
			map.DeleteObjectAndChildObjects(token, site.ID.ID, null, true);
			Assert.Empty(map.GetAllObjectsOnVisualElement(token, site.ID.ID));
			FaultException<MapServiceFault> fault = Assert.Throws<FaultException<MapServiceFault>>(() => map.GetObject(token, site.ID.ID, null));
			Assert.Equal(FaultType.InvalidID, fault.Detail.ErrorReason);
		}

		[Fact]
		public void ElementsAreListedAsATreeAndByGpsArea()
		{
			string token = Token();
			IMapCommand map = MapService();
			VisualElement site = map.CreateObject(token, Element(mapType, null, null, "Site", Gps(55, 12, 1)));
			VisualElement floor = map.CreateObject(token, Element(mapType, null, null, "Floor", Gps(80, 80, 1)));
			// Stairs is owned by the site and related to the floor.
			map.CreateObject(token, Element(cameraType, site.ID.ID, floor.ID.ID, "Stairs", null));
			Bounds farPoint = Gps(70, 70, 0);
			// With no lower right corner, the bounds are a single point at 70, 70, which lies
			// outside the queried area.
			farPoint.LowerRightPosition = null;
			VisualElement point = map.CreateObject(token, Element(cameraType, null, null, "Point", farPoint));

			// Elements left by other tests may appear too, so only this test's two maps are kept,
			// and Site must come before Floor.
			TypeForTree[] tree = map.GetAllObjectsOfType(token, mapType, cameraType, "", -1);
			Assert.Equal(new string[] { "Site", "Floor" }, Array.ConvertAll(Array.FindAll(tree, t => t.ID.ID == site.ID.ID || t.ID.ID == floor.ID.ID), t => t.Name));
			VisualElement[] area = map.GetObjectsWithinGPSArea(token, Gps(50, 10, 10));
			Assert.Equal(site.ID.ID, Assert.Single(area).ID.ID);
			Assert.Equal(ObjectType.Map, map.GuidToObjectType(mapType));
			Assert.Equal(cameraType, map.ObjectTypeToGuid(ObjectType.Camera));

			map.DeleteObjectAndChildObjects(token, site.ID.ID, null, true);
			map.DeleteObject(token, point);
		}

		[Fact]
		public void UpperCaseGuidsKeepTheirLoopOverARestartAndAreDeletedWithTheirChildren()
		{
			string token = Token();
			IMapCommand map = MapService();
			VisualElement site = Element(mapType, null, null, "Site", null);
			// After the restart, two tree entries carry the upper-case site id: the site itself,
			// and the Loop child's link back to it, which is marked cyclic.
			site.ID.ID = Guid.NewGuid().ToString().ToUpper();
			map.CreateObject(token, site);
			map.CreateObject(token, Element(cameraType, site.ID.ID, site.ID.ID, "Loop", null));

			fixture.Restart();
			map = MapService();
			TypeForTree[] tree = map.GetAllObjectsOfType(token, mapType, cameraType, "", 4);
			Assert.Equal(new bool[] { false, true }, Array.ConvertAll(Array.FindAll(tree, t => t.ID.ID == site.ID.ID), t => t.IsCyclic));

			map.DeleteObjectAndChildObjects(token, site.ID.ID, null, true);
			Assert.Empty(map.GetAllObjectsOnVisualElement(token, site.ID.ID));
		}

		[Fact]
		public void AnEmptyIdGetsOneAndClearedDisplayDataStaysCleared()
		{
			string token = Token();
			IMapCommand map = MapService();
			VisualElement site = Element(mapType, null, null, "Site", null);
			// An empty id makes the service assign one, so the returned element replaces the local
			// one.
			site.ID.ID = "";
			site = map.CreateObject(token, site);
			VisualElement door = map.CreateObject(token, Element(cameraType, site.ID.ID, null, "Door", null));
			// Null display XML sent on update must be stored as null, not left as it was.
			door.DisplayXML = null;
			map.UpdateObject(token, door, false);
			Assert.Null(map.GetObject(token, door.ID.ID, site.ID.ID).DisplayXML);
			map.DeleteObjectAndChildObjects(token, site.ID.ID, null, true);
		}

		[Fact]
		public void ALoopWhoseTargetWasDeletedCanBeLinkedAgain()
		{
			string token = Token();
			IMapCommand map = MapService();
			VisualElement site = map.CreateObject(token, Element(mapType, null, null, "Site", null));
			map.CreateObject(token, Element(cameraType, site.ID.ID, site.ID.ID, "Loop", null));
			// Deleting the site alone returns the one element that pointed at it. After the site
			// is created again with the same id, that element can be linked to it again.
			VisualElement loop = Assert.Single(map.DeleteObject(token, site));
			map.CreateObject(token, site);
			loop.RelationID = site.ID;
			map.UpdateObject(token, loop, false);
			map.DeleteObjectAndChildObjects(token, site.ID.ID, null, true);
		}

		[Fact]
		public void AnInvalidTokenFaultsAndAValidOneIsKeptForAWhile()
		{
			string token = Token();
			IMapCommand map = MapService();
			// A made-up token that names the recorder's address must fault with InvalidToken.
			string stranger = "TOKEN#x#127.0.0.1:" + standInPort + "#127.0.0.1:" + standInPort;
			FaultException<MapServiceFault> fault = Assert.Throws<FaultException<MapServiceFault>>(() => map.GetAllObjectsOnVisualElement(stranger, ""));
			Assert.Equal(FaultType.InvalidToken, fault.Detail.ErrorReason);

			VisualElement site = map.CreateObject(token, Element(mapType, null, null, "Site", null));
			// With the recorder gone, the token checked earlier is still accepted.
			standIn.Kill();
			standIn.WaitForExit();
			Assert.Equal("Site", map.GetObject(token, site.ID.ID, null).Name);
			map.DeleteObject(token, site);
		}

		[Fact]
		public void ATokenIsRefusedAfterLogout()
		{
			string token = Token();
			IMapCommand map = MapService();
			// One call succeeds before Logout, and after it the same token faults.
			map.GetAllObjectsOnVisualElement(token, "");
			map.Logout(token);
			FaultException<MapServiceFault> fault = Assert.Throws<FaultException<MapServiceFault>>(() => map.GetAllObjectsOnVisualElement(token, ""));
			Assert.Equal(FaultType.InvalidToken, fault.Detail.ErrorReason);
		}

		[Fact]
		public void AnUnexpectedErrorFaultsWithoutItsDetails()
		{
			string token = Token();
			// A null area makes the service fail, and the fault carries Unknown and a fixed text
			// instead of the exception's details.
			FaultException<MapServiceFault> fault = Assert.Throws<FaultException<MapServiceFault>>(() => MapService().GetObjectsWithinGPSArea(token, null));
			Assert.Equal(FaultType.Unknown, fault.Detail.ErrorReason);
			Assert.Equal("Unhandled exception", fault.Detail.ErrorDescribtion);
		}

		[Fact]
		public void GpsPositionsAreKeptWhenTheCultureChangesBetweenStarts()
		{
			string token = Token();
			VisualElement site = MapService().CreateObject(token, Element(mapType, null, null, "Site", Gps(55.5, 12, 1)));
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			try
			{
				// saved under this culture, loaded and saved under a comma culture, loaded under this one
				fixture.Stop();
				// de-DE writes decimals with a comma. Setting the default culture as well covers
				// threads the server starts.
				Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
				fixture.Start();
				Assert.Equal(55.5, MapService().GetObject(token, site.ID.ID, null).Bounds.UpperLeftOrCenterPosition.Latitude);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
				CultureInfo.DefaultThreadCurrentCulture = null;
				// Restores the original culture and restarts, so the final check reads back what
				// was saved under the comma culture.
				fixture.Restart();
			}
			Assert.Equal(55.5, MapService().GetObject(token, site.ID.ID, null).Bounds.UpperLeftOrCenterPosition.Latitude);
			MapService().DeleteObjectAndChildObjects(token, site.ID.ID, null, true);
		}
	}
}
