/*
 * Gives token-holding clients create, read, update and delete access to map visual elements, and
 * converts between object-type enum values and their GUIDs. Every element operation follows the
 * same path: a token ended by Logout, or one the token validator gives a null result for, becomes
 * an InvalidToken fault. Otherwise the call and its arguments go to the visual element manager, and
 * its result is returned unchanged. Any other exception is logged and turned into an Unknown fault,
 * so a client only ever receives MapServiceFault faults. The two collaborators are injected once,
 * through the constructor.
 */
using VideoOS.Central.Server.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.ServiceModel;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Single instance mode with Multiple concurrency means one object serves every client call,
	/// and calls can run in parallel. The two collaborator fields are set only in the constructor
	/// and are read, never changed, afterwards; the set of logged out tokens is used under its lock.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class MapCommand : IMapCommand
	{
		private IVisualElementManager _visualElementManager;
		private ITokenValidation _tokenValidation;
		private HashSet<string> _loggedOutTokens = new HashSet<string>();

		public MapCommand(IVisualElementManager visualElementManager, ITokenValidation tokenValidation)
		{
			_visualElementManager = visualElementManager;
			_tokenValidation = tokenValidation;
		}

		#region IMapCommand Members

		#region VisualElements
		/// <summary>
		/// Returns the element that InsertElement gives back, not the one passed in, so the client
		/// should use the returned object.
		/// </summary>
		public VisualElement CreateObject(string token, VisualElement visualElement)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					return _visualElementManager.InsertElement(visualElement);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				// The bare rethrow keeps the InvalidToken fault as it is. Without this clause, the
				// general catch below would also catch it, because FaultException<T> derives from
				// Exception, and it would rewrap it as an Unknown fault.
				throw;
			}
			catch (Exception ex)
			{
				// The exception type, message and stack trace go to the log only; the client gets
				// no internal details in the fault text.
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public DateTime UpdateObject(string token, VisualElement visualElement, bool force)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					// The DateTime returned by UpdateElement goes straight back to the client, and
					// force is passed through unchanged.
					return _visualElementManager.UpdateElement(visualElement, force);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public VisualElement GetObject(string token, string ID, string visualOwnerID)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					return _visualElementManager.GetElement(ID, visualOwnerID);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public TypeForTree[] GetAllObjectsOfType(string token, Guid type, Guid relationType, string ID, int maxLevels)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					// The arguments are reordered when forwarded: ID goes first, then type,
					// relationType and maxLevels.
					return _visualElementManager.GetAllElementsOfType(ID, type, relationType, maxLevels);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public VisualElement[] GetAllObjectsOnVisualElement(string token, string ID)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					return _visualElementManager.GetAllElements(ID);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public VisualElement[] GetObjectsWithinGPSArea(string token, Bounds area)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					return _visualElementManager.GetAllElementsWithinGPSArea(area);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public VisualElement[] DeleteObject(string token, VisualElement visualElement)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					// The second argument to RemoveElement is always false here. The array that
					// RemoveElement returns is passed back unchanged.
					return _visualElementManager.RemoveElement(visualElement, false);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public VisualElement[] DeleteObjects(string token, VisualElement[] elementsToDelete)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					// Deletes the whole array in a single manager call rather than calling
					// RemoveElement once per element.
					return _visualElementManager.RemoveElements(elementsToDelete);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}

		public void DeleteObjectAndChildObjects(string token, string ID, string visualOwnerID, bool recursive)
		{
			try
			{
				IToken t = IsLoggedOut(token) ? null : _tokenValidation.RequestToken(token);
				if (t != null)
				{
					// Returns nothing to the client, so a successful call only shows that no
					// exception was raised.
					_visualElementManager.RemoveElementAndChildElements(ID, visualOwnerID, recursive);
				}
				else
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid token", FaultType.InvalidToken));
			}
			catch (FaultException<MapServiceFault>)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Error("MapCommand", ex.ToString());
				throw new FaultException<MapServiceFault>(new MapServiceFault("Unhandled exception", FaultType.Unknown));
			}
		}
		#endregion

		#region PlugIn
		
		public MapPlugInType[] GetPlugIns(string token)
		{
			return null;
		}

		public void ActivatePlugInAction(string token, Guid plugInTypeID, Guid ID, object action)
		{
			;
		}
		#endregion

		#region Token

		public void UpdateToken(string oldToken, string newToken)
		{
			;
		}

		public void Logout(string token)
		{
			lock (_loggedOutTokens)
				_loggedOutTokens.Add(token);
		}

		/// <summary>
		/// A token ended by Logout stays invalid here, even while its gateway still accepts it.
		/// </summary>
		private bool IsLoggedOut(string token)
		{
			lock (_loggedOutTokens)
				return _loggedOutTokens.Contains(token);
		}

		#endregion

		#region ObjectType

		public ObjectType GuidToObjectType(Guid type)
		{
			// Scans every value that Enum.GetValues returns and computes each GUID by reflection,
			// so the cost grows with the size of the enum. The first value whose GUID compares
			// equal wins, and Unknown is returned when none match.
			foreach (ObjectType element in Enum.GetValues(typeof(ObjectType)))
			{
				if (this.ObjectTypeToGuid(element).CompareTo(type) == 0)
					return element;

			}
			return ObjectType.Unknown;
		}

		public Guid ObjectTypeToGuid(ObjectType type)
		{
			// Looks up the enum field that has the same name as the value, then reads its
			// DescriptionAttribute text.
			MemberInfo[] memInfo = type.GetType().GetMember(type.ToString());
			if (memInfo != null && memInfo.Length > 0)
			{
				Object[] attrs = memInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
				if (attrs != null && attrs.Length > 0)
					return new Guid(((System.ComponentModel.DescriptionAttribute)attrs[0]).Description);
			}
			return Guid.Empty;
		}
		#endregion

		#endregion
	}
}
