/*
 * Keeps display elements in memory, indexed several ways at once: by ID and owner, by owner and
 * ID, by the element a relation points at, as ownerless roots that nothing points at, and as links
 * that close a cycle. Insert, update and remove keep all these indices in step under one
 * reader/writer lock, and they flag relations that close a cycle so the tree builders and the
 * recursive delete stop there. The tree queries start either at the roots or at one owner's
 * children and follow relations down to a depth limit. Display documents are cached on a
 * most-recently-used basis up to a limit. GetXML writes the elements plus the root and cyclic sets
 * so that LoadXML can rebuild every index without running cycle detection again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml;
using VideoOS.Common.Integration;
using VideoOS.Common.Protocols;
using VideoOS.Common.ServerAPIHelper;
using VideoOS.Common.Util;

namespace VideoOS.Central.Server.Managers
{
	#region VisualElementManager class

	/// <summary>
	/// VisualElementManager
	/// </summary>
	public class VisualElementManager: IVisualElementManager
	{
		#region Private fields

		/// <summary>
		/// Set by every constructor, so Instance returns the most recently constructed manager, or
		/// null before any has been built.
		/// </summary>
		private static VisualElementManager _instance;
		/// <summary>
		/// Guards every index dictionary. Public methods call each other and the recursive helpers
		/// while already holding it, which works because a ReaderWriterLock lets the thread that
		/// holds the writer lock take the reader or writer lock again.
		/// </summary>
		private ReaderWriterLock _readerWriterLock = new ReaderWriterLock();
		
		/// <summary>
		/// Upper bound on how many elements may keep their display XML loaded at once; enforced
		/// only when OnElementDisplayXMLAccessed runs.
		/// </summary>
		private int _maxCachedDisplayXMLLimit;
		/// <summary>
		/// Handed to the storage factory each time an element storage is created, by copying a
		/// client element or when loading from XML.
		/// </summary>
		protected String _rootPath;
		/// <summary>
		/// Replaced by the second constructor; the default instance is used only when the
		/// single-argument constructor is called on its own.
		/// </summary>
		protected readonly IVisualElementStorageFactory _visualElementStorageFactory = new VisualElementStorageFactory();

		#region Currently in controlled list of visual elements in memory.

		// Dictionary<VisualID, Dictionary<VisualOwnerID, IVisualElementStorage>>
		protected Dictionary<String, Dictionary<String, IVisualElementStorage>> _IDElements;
		// Dictionary<VisualOwnerID, Dictionary<VisualID, IVisualElementStorage>>
		protected Dictionary<String, Dictionary<String, IVisualElementStorage>> _ownerIDElements;
		// Dictionary<RelationID, Dictionary<VisualID, IVisualElementStorage>>
		protected Dictionary<String, Dictionary<String, IVisualElementStorage>> _relationIDElements;
		// Dictionary<VisualID, IVisualElementStorage>
		protected Dictionary<String, IVisualElementStorage> _rootIDElements;
		// Dictionary<VisualID, Dictionary<VisualOwnerID, IVisualElementStorage>>
		protected Dictionary<String, Dictionary<String, IVisualElementStorage>> _cyclicIDElements;
		// List<IVisualElementStorage>
		protected List<IVisualElementStorage> _cachedDisplayXMLElements;

		#endregion

		/// <summary>
		/// Dirty flag. Insert, update and remove set it; only GetXML clears it, once the snapshot
		/// has been written.
		/// </summary>
		protected bool _shouldSave;

		#region Private fields - timestamps etc.

		/// <summary>
		/// UTC ticks of the last successful insert, update or remove.
		/// </summary>
		protected long _lastChanged;

		#endregion

		#endregion

		/// <summary>
		/// Constructor that also sets rootpath
		/// </summary>
		/// <param name="rootPath"></param>
		public VisualElementManager(string rootPath)
		{
			// Each new manager replaces the static instance, so only the latest one is reachable
			// through Instance.
			_instance = this;
			this._rootPath = rootPath;

			this._IDElements = new Dictionary<String, Dictionary<String, IVisualElementStorage>>();
			this._ownerIDElements = new Dictionary<String, Dictionary<String, IVisualElementStorage>>();
			this._relationIDElements = new Dictionary<String, Dictionary<String, IVisualElementStorage>>();
			this._rootIDElements = new Dictionary<string, IVisualElementStorage>();
			this._cyclicIDElements = new Dictionary<String, Dictionary<String, IVisualElementStorage>>();
			this._cachedDisplayXMLElements = new List<IVisualElementStorage>();

			// Default size of the display XML cache; the MaxCachedDisplayXMLLimit property can
			// change it later.
			this._maxCachedDisplayXMLLimit = 40;
		}

		/// <summary>
		/// Constructor with visual element storage factory
		/// </summary>
		/// <param name="rootPath"></param>
		/// <param name="visualElementStorageFactory"></param>
		public VisualElementManager(string rootPath, IVisualElementStorageFactory visualElementStorageFactory) : this(rootPath)
		{
			// Runs after the chained constructor has built every index, so only the factory
			// differs between the two constructors.
			this._visualElementStorageFactory = visualElementStorageFactory;
		}

		/// <summary>
		/// Singleton of VisualElementManager
		/// </summary>
		public static VisualElementManager Instance
		{
			// Returns whatever the last constructor stored, with no lazy creation.
			get{ return _instance; }
		}

		/// <summary>
		/// Gets or sets the max cached display XML limit
		/// </summary>
		public virtual int MaxCachedDisplayXMLLimit
		{
			get { return _maxCachedDisplayXMLLimit; }
			// Lowering the limit evicts nothing right away; the extra entries are unloaded on the
			// next display XML access or insert.
			set { _maxCachedDisplayXMLLimit = value; }
		}
		/// <summary>
		/// Property for determining if in-memory elements has changed since last flush to disk
		/// </summary>
		public bool ShouldSave
		{
			get 
			{
				// Read under the reader lock so it does not tear against a writer that is changing
				// the flag.
				_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
				try
				{
					return this._shouldSave;
				}
				finally
				{
					_readerWriterLock.ReleaseReaderLock();
				}
			}
		}

		/// <summary>
		/// Convert the guid string with standard calling: new System.Guid(guid).ToString();
		/// This is to allways have same formatting of the guid strings
		/// </summary>
		/// <param name="guid">a string</param>
		/// <returns></returns>
		protected String ConvertGuidString(String guid)
		{
			// Puts ID strings into one canonical GUID form so that differently written forms of
			// the same GUID map to the same dictionary key. Null becomes an empty string. A string
			// that does not parse as a GUID, including the empty string, is returned unchanged, so
			// non-GUID IDs still work as keys, just without normalisation.
			try
			{
				if (guid == null) return "";
				return new Guid(guid).ToString();
			}
			catch (ArgumentNullException)
			{
				return guid;
			}
			catch (FormatException)
			{
				return guid;
			}
			catch (OverflowException)
			{
				return guid;
			}
		}

		/// <summary>
		/// Method for determining if the elements has a cyclic relation
		/// </summary>
		/// <param name="startID"></param>
		/// <param name="startVisualOwnerID"></param>
		/// <param name="targetID"></param>
		/// <param name="targetVisualOwnerID"></param>
		/// <param name="knownVisualElements"></param>
		/// <returns></returns>
		protected virtual bool HasCyclicRelation(String startID, String startVisualOwnerID, String targetID, String targetVisualOwnerID, Dictionary<IVisualElementStorage, int> knownVisualElements)
		{
			// Depth-first search that answers whether the target element can be reached from the
			// start element. From each element found under (startVisualOwnerID, startID) it
			// follows two kinds of edge: to every element owned by startID, and to the ownerless
			// element named by its relation. knownVisualElements records every element already
			// visited, so the search ends even on a cycle that the target is not part of. Callers
			// pass a fresh dictionary each time.
			_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				// Success test. Example: A is ownerless and B is owned by A. Inserting B with
				// relation A calls (A, "", B, A); A's children include B, so the recursive call
				// (B, A, B, A) matches here and returns true.
				if (startID == targetID && startVisualOwnerID == targetVisualOwnerID)
				{
					return true;
				}

				Dictionary<String, IVisualElementStorage> dict;
				IVisualElementStorage visualElementStorage = null;
				// The start element is found through the owner index, so the same ID under another
				// owner is a different node.
				if (_ownerIDElements.TryGetValue(startVisualOwnerID, out dict))
				{
					dict.TryGetValue(startID, out visualElementStorage);
				}

				if (visualElementStorage == null)
				{
					// Non-existing startElement
					return false;
				}
				// Already visited on this path or an earlier branch; going on would loop forever.
				if (knownVisualElements.ContainsKey(visualElementStorage))
				{
					// Cyclic relation that doesn't involve element having targetID and targetVisualOwnerID
					return false;
				}
				knownVisualElements.Add(visualElementStorage, 0);

				String visualID;
				String visualOwnerID;
				// Ownership edge: every element whose owner is the start element's ID counts as a
				// child, whatever owner the start element has itself.
				if (_ownerIDElements.TryGetValue(startID, out dict))
				{
					foreach (IVisualElementStorage elementStorage in dict.Values)
					{
						visualID = "";
						visualOwnerID = "";
						if (elementStorage.VisualOwnerID != null) visualOwnerID = ConvertGuidString(elementStorage.VisualOwnerID.ID);
						if (elementStorage.ID != null) visualID = ConvertGuidString(elementStorage.ID.ID);
						if (HasCyclicRelation(visualID, visualOwnerID, targetID, targetVisualOwnerID, knownVisualElements)) return true;
					}
				}
				// Relation edge: the target of a relation is looked up with an empty owner, so
				// only ownerless elements are reached this way.
				if (visualElementStorage.RelationID != null && visualElementStorage.RelationID.ID != "")
				{
					if (HasCyclicRelation(ConvertGuidString(visualElementStorage.RelationID.ID), "", targetID, targetVisualOwnerID, knownVisualElements)) return true;
				}
			}
			finally
			{
				_readerWriterLock.ReleaseReaderLock();
			}

			return false;
		}
		
		/// <summary>
		/// Inserts the element into the manager.
		/// </summary>
		/// <param name="visualElement"></param>
		/// <returns></returns>
		public VisualElement InsertElement(VisualElement visualElement)
		{
			String visualID = "";
			String visualOwnerID = "";
			String relationID = "";

			// The client object is copied into a storage object and stamped with the server time.
			// That timestamp becomes the baseline for later optimistic checks in update and
			// remove.
			IVisualElementStorage visualElementStorage = _visualElementStorageFactory.copyObject(_rootPath, visualElement);
			visualElementStorage.Timestamp = DateTime.Now;

			// This check runs before the lock is taken, because it only reads the freshly made
			// copy.
			if (visualElementStorage.ID == null) throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing ID", FaultType.InvalidID));
			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				if (!String.IsNullOrEmpty(visualElementStorage.ID.ID))
				{
					visualID = ConvertGuidString(visualElementStorage.ID.ID);
				}
				else
				{
					// With no ID supplied, GUIDs are generated until one is found that is unused
					// under any owner, and that ID is written back into the stored element so the
					// caller gets it in the returned copy.
					bool bFreeGuid = false;
					while (!bFreeGuid)
					{
						visualID = ConvertGuidString(Guid.NewGuid().ToString());
						if (!_IDElements.ContainsKey(visualID))
						{
							bFreeGuid = true;
						}
					}
					visualElementStorage.ID.ID = visualID;

				}
				if (visualElementStorage.VisualOwnerID != null && visualElementStorage.VisualOwnerID.ID != null)
				{
					visualOwnerID = ConvertGuidString(visualElementStorage.VisualOwnerID.ID);
				}
				if (visualElementStorage.RelationID != null && visualElementStorage.RelationID.ID != null)
				{
					relationID = ConvertGuidString(visualElementStorage.RelationID.ID);
				}

				Dictionary<String, IVisualElementStorage> dict = null;
				Dictionary<String, IVisualElementStorage> ownerDict = null;
				Dictionary<String, IVisualElementStorage> relDict = null;

				// Both duplicate checks run before any dictionary is changed, so a fault leaves
				// every index as it was. New inner dictionaries are only attached to the outer
				// maps further down.
				if (_IDElements.TryGetValue(visualID, out dict))
				{
					if (dict.ContainsKey(visualOwnerID))
					{
						throw new FaultException<MapServiceFault>(new MapServiceFault( "ID allready in use", FaultType.InvalidID));
					}
				}
				else
				{
					dict = new Dictionary<String, IVisualElementStorage>();
				}
				// One ID may relate to a given target only once, even when that ID exists under
				// several owners.
				if (relationID.Length > 0)
				{
					if (_relationIDElements.TryGetValue(relationID, out relDict))
					{
						if (relDict.ContainsKey(visualID))
						{
							throw new FaultException<MapServiceFault>(new MapServiceFault( "RelationID allready in use", FaultType.InvalidID));
						}
					}
					else
					{
						relDict = new Dictionary<String, IVisualElementStorage>();
					}
				}
				// The element now goes into the ID index, the owner index and, if it has a
				// relation, the relation index. Elements without an owner sit under the empty
				// owner key.
				dict.Add(visualOwnerID, visualElementStorage);
				
				if (!_IDElements.ContainsKey(visualID))
				{
					_IDElements.Add(visualID, dict);
				}
			
				if (_ownerIDElements.TryGetValue(visualOwnerID, out ownerDict))
				{
					ownerDict.Add(visualID, visualElementStorage);
				}
				else
				{
					ownerDict = new Dictionary<String, IVisualElementStorage>();
					ownerDict.Add(visualID, visualElementStorage);
					_ownerIDElements.Add(visualOwnerID, ownerDict);
				}
				
				if (relationID.Length > 0)
				{
					relDict.Add(visualID, visualElementStorage);
					if (!_relationIDElements.ContainsKey(relationID))
					{
						_relationIDElements.Add(relationID, relDict);
					}

					// Cycle check against the indices that already include the new element. A
					// cyclic element is recorded so tree walks and recursive deletes stop at it;
					// otherwise the relation target stops being a root, because something now
					// points at it.
					Dictionary<IVisualElementStorage, int> knownVisualElements = new Dictionary<IVisualElementStorage, int>();
					if (HasCyclicRelation(relationID, "", visualID, visualOwnerID, knownVisualElements))
					{
						if (_cyclicIDElements.ContainsKey(visualID))
						{
							_cyclicIDElements[visualID].Add(visualOwnerID, visualElementStorage);
						}
						else
						{
							Dictionary<String, IVisualElementStorage> cyclicOwnerDict = new Dictionary<String, IVisualElementStorage>();
							cyclicOwnerDict.Add(visualOwnerID, visualElementStorage);
							_cyclicIDElements.Add(visualID, cyclicOwnerDict);
						}
					}
					else if (_rootIDElements.ContainsKey(relationID))
					{
						dict = new Dictionary<String, IVisualElementStorage>();
						_rootIDElements.Remove(relationID);
					}
				}

				// An ownerless element becomes a root only if no existing element already relates
				// to its ID.
				if (visualOwnerID.Length == 0 && !_relationIDElements.ContainsKey(visualID))
					_rootIDElements.Add(visualID, visualElementStorage);

				// Registers the element in the display XML cache, which may evict the least
				// recently placed entries. It also subscribes, so later reads of its display XML
				// refresh the cache order.
				OnElementDisplayXMLAccessed(visualElementStorage);
				visualElementStorage.DisplayXMLAccessedEvent += OnElementDisplayXMLAccessed;

				// Marks the store dirty so the next GetXML is known to carry new data.
				_shouldSave = true;
				_lastChanged = DateTime.Now.ToUniversalTime().Ticks;
			}
			finally
			{
				_readerWriterLock.ReleaseWriterLock();
			}
			return visualElementStorage.ToVisualElement();
		}

		/// <summary>
		/// Updates the element.
		/// </summary>
		/// <param name="visualElement"></param>
		/// <param name="force"></param>
		/// <returns></returns>
		public DateTime UpdateElement(VisualElement visualElement, bool force)
		{
			String visualID = "";
			String visualOwnerID = "";
			String relationID = "";

			// ID and owner objects are both required here, unlike in remove, where a missing owner
			// counts as the ownerless element. All argument checks finish before the writer lock
			// is taken.
			if (visualElement.ID != null)
			{
				visualID = ConvertGuidString(visualElement.ID.ID);
				if (visualID.Equals(""))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid ID", FaultType.InvalidID));
				}
			}
			else
			{
				throw new FaultException<MapServiceFault>(new MapServiceFault("Invalid ID", FaultType.InvalidID));
			}
			if (visualElement.VisualOwnerID != null)
			{
				visualOwnerID = ConvertGuidString(visualElement.VisualOwnerID.ID);
			}
			else
			{
				throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid VisualOwnerID", FaultType.InvalidID));
			}
			if (visualElement.RelationID != null && visualElement.RelationID.ID != null)
			{
				relationID = ConvertGuidString(visualElement.RelationID.ID);
			}
			
			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				IVisualElementStorage visualElementStorage = null;

				Dictionary<String, IVisualElementStorage> dict;
				if (!_IDElements.TryGetValue(visualID, out dict))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing ID", FaultType.InvalidID));
				}
				if (!dict.TryGetValue(visualOwnerID, out visualElementStorage))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing VisualOwnerID", FaultType.InvalidID));
				}

				String oldRelationID = "";
				if (visualElementStorage.RelationID != null && visualElementStorage.RelationID.ID != null)
				{
					oldRelationID = ConvertGuidString(visualElementStorage.RelationID.ID);
				}
				
				// A changed relation must not give an ID a second link to the same target. This
				// check happens before the timestamp check and before any change is made.
				if (oldRelationID != relationID)
				{
					Dictionary<String, IVisualElementStorage> relDict;
					if (_relationIDElements.TryGetValue(relationID, out relDict))
					{
						if (relDict.ContainsKey(visualID))
						{
							throw new FaultException<MapServiceFault>(new MapServiceFault( "RelationID allready in use", FaultType.InvalidID));
						}						
					}
				}

				// Optimistic concurrency: if the stored copy is newer than the one the client
				// edited, the update is rejected unless force is set. Equal timestamps pass.
				if (DateTime.Compare(visualElementStorage.Timestamp, visualElement.Timestamp) > 0 && !force)
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Timestamp is to old", FaultType.Timestamp));
				}
				else
				{
					if (oldRelationID != relationID)
					{
						if (oldRelationID.Length > 0)
						{
							Dictionary<String, IVisualElementStorage> relDict;
							if (_relationIDElements.TryGetValue(oldRelationID, out relDict))
							{
								relDict.Remove(visualID);
								if (relDict.Count == 0) _relationIDElements.Remove(oldRelationID);
							}

							Dictionary<String, IVisualElementStorage> cyclicOwnerDict;
							if (_cyclicIDElements.TryGetValue(visualID, out cyclicOwnerDict) && cyclicOwnerDict.ContainsKey(visualOwnerID))
							{
								cyclicOwnerDict.Remove(visualOwnerID);
								if (cyclicOwnerDict.Count == 0) _cyclicIDElements.Remove(visualID);
							}
							
							IVisualElementStorage rootElementStorage = null;
							Dictionary<String, IVisualElementStorage> nullDict;
							// Once no one relates to the old target any more, that ownerless
							// element becomes a root again, unless it already is one.
							if (_ownerIDElements.TryGetValue("", out nullDict))
							{
								nullDict.TryGetValue(oldRelationID, out rootElementStorage);
							}
							if (rootElementStorage != null && !_relationIDElements.ContainsKey(oldRelationID) && !_rootIDElements.ContainsKey(oldRelationID))
							{
								_rootIDElements.Add(oldRelationID, rootElementStorage);
							}
						}
					}
				
					// The stored element takes on the client's content and gets a fresh server
					// timestamp. The client must send that timestamp with its next update or
					// remove to pass the staleness check.
					visualElementStorage.Update(visualElement);
					visualElementStorage.Timestamp = DateTime.Now;

					if (oldRelationID != relationID)
					{
						if (relationID.Length > 0)
						{
							Dictionary<String, IVisualElementStorage> relDict;
							if (_relationIDElements.TryGetValue(relationID, out relDict))
							{
								relDict.Add(visualID, visualElementStorage);
							}
							else
							{
								relDict = new Dictionary<String, IVisualElementStorage>();
								relDict.Add(visualID, visualElementStorage);
								_relationIDElements.Add(relationID, relDict);
							}
							Dictionary<IVisualElementStorage, int> knownVisualElements = new Dictionary<IVisualElementStorage, int>();
							// Same cycle or root decision as in InsertElement, made only when the
							// relation actually changed.
							if (HasCyclicRelation(relationID, "", visualID, visualOwnerID, knownVisualElements))
							{
								if (_cyclicIDElements.ContainsKey(visualID))
								{
									_cyclicIDElements[visualID].Add(visualOwnerID, visualElementStorage);
								}
								else
								{
									Dictionary<String, IVisualElementStorage> cyclicOwnerDict = new Dictionary<String, IVisualElementStorage>();
									cyclicOwnerDict.Add(visualOwnerID, visualElementStorage);
									_cyclicIDElements.Add(visualID, cyclicOwnerDict);
								}
							}
							else
							{
								if (_rootIDElements.ContainsKey(relationID))
								{
									_rootIDElements.Remove(relationID);
								}
							}
						}
					}
				}
				
				_shouldSave = true;
				_lastChanged = DateTime.Now.ToUniversalTime().Ticks;

				// The new server timestamp, taken while the lock is still held, so the caller can
				// use it for its next change.
				return visualElementStorage.Timestamp;
			}
			finally
			{
				_readerWriterLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Retrieve a visual element with given ID and visual owner ID
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="visualOwnerID"></param>
		/// <returns></returns>
		public VisualElement GetElement(String ID, String visualOwnerID)
		{
			// Both keys are normalised the same way as on insert; a null owner means the ownerless
			// element with that ID.
			ID = ConvertGuidString(ID);
			visualOwnerID = ConvertGuidString(visualOwnerID);

			_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				Dictionary<String, IVisualElementStorage> dict;
				if (!_IDElements.TryGetValue(ID, out dict))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing ID", FaultType.InvalidID));
				}
				IVisualElementStorage visualElementStorage;
				if (!dict.TryGetValue(visualOwnerID, out visualElementStorage))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing VisualOwnerID", FaultType.InvalidID));
				}
				return visualElementStorage.ToVisualElement();
			}
			finally
			{
				_readerWriterLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Retrieve all visual elements with given visual owner ID
		/// </summary>
		/// <param name="visualOwnerID"></param>
		/// <returns></returns>
		public VisualElement[] GetAllElements(String visualOwnerID)
		{
			// An owner with no elements, or one not known at all, gives an empty array rather than
			// a fault.
			visualOwnerID = ConvertGuidString(visualOwnerID);
			List<VisualElement> visualElementList = new List<VisualElement>();

			_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				Dictionary<String, IVisualElementStorage> dict;
				if (_ownerIDElements.TryGetValue(visualOwnerID, out dict))
				{
					foreach (IVisualElementStorage visualElementStorage in dict.Values)
					{
						visualElementList.Add(visualElementStorage.ToVisualElement());
					}
				}
			}
			finally
			{
				_readerWriterLock.ReleaseReaderLock();
			}
			return visualElementList.ToArray();
		}

		/// <summary>
		/// Retrieve all visual elements of given type given visual owner id.
		/// </summary>
		/// <param name="visualOwnerID"></param>
		/// <param name="type"></param>
		/// <param name="relationType"></param>
		/// <param name="maxLevels"></param>
		/// <returns></returns>
		public TypeForTree[] GetAllElementsOfType(String visualOwnerID, Guid type, Guid relationType, int maxLevels)
		{
			visualOwnerID = ConvertGuidString(visualOwnerID);
			_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				// With no owner the tree starts at the root elements; otherwise it starts at the
				// given owner's children. maxLevels limits the depth, and a negative value means
				// no limit, because the callees never decrement it below zero.
				if (visualOwnerID.Length == 0)
				{
					return GetAllElementsOfTypeRecursive(type, relationType, visualOwnerID, null, maxLevels);
				}
				else
				{
					return GetAllRelationElementRecursive(type, relationType, visualOwnerID, maxLevels);
				}
			}
			finally
			{
				_readerWriterLock.ReleaseReaderLock();
			}
		}
		/// <summary>
		/// Do recursive search.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="relationType"></param>
		/// <param name="visualOwnerID"></param>
		/// <param name="visualElementStorage"></param>
		/// <param name="maxLevels"></param>
		/// <returns></returns>
		protected TypeForTree[] GetAllElementsOfTypeRecursive(Guid type, Guid relationType, String visualOwnerID, IVisualElementStorage visualElementStorage, int maxLevels)
		{
			// Depth counter: 0 stops the walk. Positive values drop by one on each step to a child
			// level; negative values pass through unchanged. Example: maxLevels 1 from the roots
			// gives only the roots, because the children's call receives 0.
			if (maxLevels == 0)
			{
				return new TypeForTree[] { };
			}
			List<TypeForTree> visualElementList = new List<TypeForTree>();

			_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				if (visualElementStorage == null)
				{
					// Root mode: only roots of the requested type appear, each as a non-cyclic
					// node. Its children are then expanded through the relation walker.
					foreach (KeyValuePair<String, IVisualElementStorage> pair in _rootIDElements)
					{
						if (pair.Value.ID.Type == type)
						{
							TypeID id = pair.Value.ID.ToTypeID();
							TypeID ownerId = null;
							if (visualOwnerID.Length > 0)
							{
								ownerId = new TypeID();
								ownerId.ID = visualOwnerID;
								ownerId.Type = type;
							}

							TypeForTree nextEle = new TypeForTree(id, ownerId, pair.Value.Name, false);
							visualElementList.Add(nextEle);
							// Child level: the walker looks at elements owned by this root's ID.
							visualElementList.AddRange(GetAllRelationElementRecursive(type, relationType, ConvertGuidString(pair.Value.ID.ID), maxLevels<0?maxLevels:maxLevels - 1));
						}
					}
				}
				else
				{
					Dictionary<String, IVisualElementStorage> dict;
					// Relation mode: lists every element, under any owner, whose ID equals the
					// relation target of the given link element. No type filter is applied here.
					if (_IDElements.TryGetValue(ConvertGuidString(visualElementStorage.RelationID.ID), out dict))
					{
						foreach (IVisualElementStorage item in dict.Values)
						{
							TypeID id = item.ID.ToTypeID();
							TypeID ownerId = null;
							if (visualOwnerID.Length > 0)
							{
								ownerId = new TypeID();
								ownerId.ID = visualOwnerID;
								ownerId.Type = type;
							}
							TypeForTree nextEle = new TypeForTree(id, ownerId, item.Name, false);
							visualElementList.Add(nextEle);
							visualElementList.AddRange(GetAllRelationElementRecursive(type, relationType, ConvertGuidString(item.ID.ID), maxLevels < 0 ? maxLevels : maxLevels - 1));
						}
					}
				}
			}
			finally
			{
				_readerWriterLock.ReleaseReaderLock();
			}
			return visualElementList.ToArray();
		}

		/// <summary>
		/// Do recursive search.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="relationType"></param>
		/// <param name="visualOwnerID"></param>
		/// <param name="maxLevels"></param>
		/// <returns></returns>
		protected TypeForTree[] GetAllRelationElementRecursive(Guid type, Guid relationType, String visualOwnerID, int maxLevels)
		{
			List<TypeForTree> visualElementList = new List<TypeForTree>();

			_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				Dictionary<String, IVisualElementStorage> dict;
				// Looks at each child of the owner, and only children of relationType that have a
				// relation are followed. Their target is the first element with the target ID that
				// is of the requested type; a child with no such target adds nothing.
				if (_ownerIDElements.TryGetValue(visualOwnerID, out dict))
				{
					foreach (KeyValuePair<String, IVisualElementStorage> outerPair in dict)
					{
						String visualID = ConvertGuidString(outerPair.Value.ID.ID);
						String ownerID = "";
						if (outerPair.Value.VisualOwnerID != null && outerPair.Value.VisualOwnerID.ID != null)
						{
							ownerID = ConvertGuidString(outerPair.Value.VisualOwnerID.ID);
						}
						if (outerPair.Value.RelationID != null && outerPair.Value.RelationID.ID != null)
						{
							String relationID = ConvertGuidString(outerPair.Value.RelationID.ID);
							// Children of other types are skipped, so a tree level only follows
							// links of relationType.
							if (outerPair.Value.ID.Type == relationType)
							{
								Dictionary<String, IVisualElementStorage> relDict;
								if (_IDElements.TryGetValue(relationID, out relDict))
								{
									IVisualElementStorage relationTargetStorage = null;
									// The same target ID may exist under several owners; the first
									// one of the right type found decides whether the link is
									// shown.
									foreach (IVisualElementStorage targetStorage in relDict.Values)
									{
										if (targetStorage.ID.Type == type)
										{
											relationTargetStorage = targetStorage;
											break;
										}
									}
									if (relationTargetStorage != null)
									{
										bool cyclic = false;
										Dictionary<String, IVisualElementStorage> cyclicDict;
										// A link marked cyclic ends the branch: the target is
										// shown once, flagged as cyclic, as long as depth remains,
										// and is not expanded, which stops endless recursion.
										if (_cyclicIDElements.TryGetValue(visualID, out cyclicDict) && cyclicDict.ContainsKey(ownerID))
										{
											if (maxLevels != 0)
											{
												TypeID id = relationTargetStorage.ID.ToTypeID();
												TypeID ownerId = null;
												if (visualOwnerID.Length > 0)
												{
													ownerId = new TypeID();
													ownerId.ID = visualOwnerID;
													ownerId.Type = type;
												}
												TypeForTree nextEle = new TypeForTree(id, ownerId, relationTargetStorage.Name, true);
												visualElementList.Add(nextEle);
											}
											cyclic = true;
										}
										// The depth is not decremented here;
										// GetAllElementsOfTypeRecursive checks it and decrements
										// it for the next level.
										if (!cyclic) visualElementList.AddRange(GetAllElementsOfTypeRecursive(type, relationType, visualOwnerID, outerPair.Value, maxLevels));
									}
								}
							}
						}
					}
				}
			}
			finally
			{
				_readerWriterLock.ReleaseReaderLock();
			}

			return visualElementList.ToArray();
		}

		/// <summary>
		/// Retrieve in registered GPS area
		/// </summary>
		/// <param name="bounds"></param>
		/// <returns></returns>
		public VisualElement[] GetAllElementsWithinGPSArea(Bounds bounds)
		{
			// Both query corners are required. Elements are tested against them one coordinate at
			// a time.
			if (bounds.UpperLeftOrCenterPosition == null)
				throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid upper left bounds", FaultType.InvalidBounds));
			if (bounds.LowerRightPosition == null)
				throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid lower right bounds", FaultType.InvalidBounds));

			_readerWriterLock.AcquireReaderLock(Timeout.Infinite);
			try
			{
				Dictionary<String, VisualElement> visualElementList = new Dictionary<String, VisualElement>();

				// Scans every element under every owner; only those whose bounds are marked as
				// real GPS and have an upper-left or centre position take part.
				foreach (Dictionary<String, IVisualElementStorage> dict in _IDElements.Values)
				{
					foreach (IVisualElementStorage visualElementStorage in dict.Values)
					{
						if (visualElementStorage.Bounds != null && visualElementStorage.Bounds.IsRealGPS && visualElementStorage.Bounds.UpperLeftOrCenterPosition != null)
						{
							// check for bounds of the visual element
							if (visualElementStorage.Bounds.LowerRightPosition != null)
							{
								// Box elements match when each coordinate of their upper-left is
								// at least the query's upper-left and each coordinate of their
								// lower-right is at most the query's lower-right. Example: query
								// (10,20,0)-(30,40,100) contains element (15,25,5)-(25,35,50).
								if (bounds.UpperLeftOrCenterPosition.Latitude <= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Latitude &&
									bounds.UpperLeftOrCenterPosition.Longitude <= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Longitude &&
									bounds.UpperLeftOrCenterPosition.Altitude <= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Altitude &&
									bounds.LowerRightPosition.Latitude >= visualElementStorage.Bounds.LowerRightPosition.Latitude &&
									bounds.LowerRightPosition.Longitude >= visualElementStorage.Bounds.LowerRightPosition.Longitude &&
									bounds.LowerRightPosition.Altitude >= visualElementStorage.Bounds.LowerRightPosition.Altitude &&
                                    !visualElementList.ContainsKey(visualElementStorage.ID.ID))
								{
									visualElementList.Add(visualElementStorage.ID.ID, visualElementStorage.ToVisualElement());
								}
							}
							else
							{
								// Point elements, with no lower-right corner, match when their
								// position lies between the query's two corners.
								if (bounds.UpperLeftOrCenterPosition.Latitude <= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Latitude &&
									bounds.UpperLeftOrCenterPosition.Longitude <= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Longitude &&
									bounds.UpperLeftOrCenterPosition.Altitude <= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Altitude &&
									bounds.LowerRightPosition.Latitude >= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Latitude &&
									bounds.LowerRightPosition.Longitude >= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Longitude &&
									bounds.LowerRightPosition.Altitude >= visualElementStorage.Bounds.UpperLeftOrCenterPosition.Altitude &&
                                    !visualElementList.ContainsKey(visualElementStorage.ID.ID))
								{
									visualElementList.Add(visualElementStorage.ID.ID, visualElementStorage.ToVisualElement());
								}
							}
						}
					}
				}

				// Results are keyed by ID, so an ID stored under several owners appears once, as
				// the first copy met.
				VisualElement[] retval = new VisualElement[visualElementList.Count];
				visualElementList.Values.CopyTo(retval, 0);

				return retval;
			}
			finally
			{
				_readerWriterLock.ReleaseReaderLock();
			}
		}		

		/// <summary>
		/// Removes the element.
		/// </summary>
		/// <param name="visualElement"></param>
		/// <param name="force"></param>
		/// <returns></returns>
		public VisualElement[] RemoveElement(VisualElement visualElement, bool force)
		{
			// A missing owner object means the ownerless element with that ID, unlike in
			// UpdateElement, where it is a fault.
			String visualID = "";
			if (visualElement.ID != null)
			{
				visualID = ConvertGuidString(visualElement.ID.ID);
				if (visualID.Length == 0)
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid ID", FaultType.InvalidID));
			}
			else
				throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid ID", FaultType.InvalidID));

			String visualOwnerID = "";
			if (visualElement.VisualOwnerID != null) visualOwnerID = ConvertGuidString(visualElement.VisualOwnerID.ID);
			
			List<VisualElement> updateList = new List<VisualElement>();
			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				Dictionary<String, IVisualElementStorage> dict;
				if (!_IDElements.TryGetValue(visualID, out dict))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing ID", FaultType.InvalidID));
				}
				IVisualElementStorage visualElementStorage;
				if (!dict.TryGetValue(visualOwnerID, out visualElementStorage))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing VisualOwnerID", FaultType.InvalidID));
				}
				// Same optimistic check as in update; force skips it, as RemoveElements and the
				// recursive deletes do.
				if (DateTime.Compare(visualElementStorage.Timestamp, visualElement.Timestamp) > 0 && !force)
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Timestamp is to old", FaultType.Timestamp));
				}
				
				// Drops the display document and the cache entry before the element leaves the
				// indices, so the cache never holds an element that is no longer in the store.
				if (_IDElements.TryGetValue(visualID, out dict) && dict.TryGetValue(visualOwnerID, out visualElementStorage))
				{
					visualElementStorage.DeleteDisplayXML();
					visualElementStorage.DisplayXMLAccessedEvent -= OnElementDisplayXMLAccessed;
					_cachedDisplayXMLElements.Remove(visualElementStorage);

					dict.Remove(visualOwnerID);
					if (dict.Count == 0)
						_IDElements.Remove(visualID);
				}
				if (_ownerIDElements.TryGetValue(visualOwnerID, out dict) && dict.TryGetValue(visualID, out visualElementStorage))
				{
					visualElementStorage.DeleteDisplayXML();
					visualElementStorage.DisplayXMLAccessedEvent -= OnElementDisplayXMLAccessed;
					_cachedDisplayXMLElements.Remove(visualElementStorage);

					dict.Remove(visualID);
					if (dict.Count == 0)
						_ownerIDElements.Remove(visualOwnerID);
				}
				String relationID = "";
				if (visualElementStorage.RelationID != null && visualElementStorage.RelationID.ID != null)
				{
					relationID = ConvertGuidString(visualElementStorage.RelationID.ID);
				}
				if (relationID.Length > 0)
				{
					Dictionary<String, IVisualElementStorage> relDict;
					if (_relationIDElements.TryGetValue(relationID, out relDict))
					{
						relDict.Remove(visualID);
						if (relDict.Count == 0) _relationIDElements.Remove(relationID);
					}
					Dictionary<String, IVisualElementStorage> cyclicOwnerDict;
					if (_cyclicIDElements.TryGetValue(visualID, out cyclicOwnerDict) && cyclicOwnerDict.ContainsKey(visualOwnerID))
					{
						cyclicOwnerDict.Remove(visualOwnerID);
						if (cyclicOwnerDict.Count == 0) _cyclicIDElements.Remove(visualID);
					}
										
					// If the element was the last one relating to its target, that ownerless
					// target becomes a root again.
					IVisualElementStorage rootElementStorage = null;
					Dictionary<String, IVisualElementStorage> nullDict;
					if (_ownerIDElements.TryGetValue("", out nullDict))
					{
						nullDict.TryGetValue(relationID, out rootElementStorage);
					}
					if (rootElementStorage != null && !_relationIDElements.ContainsKey(relationID) && !_rootIDElements.ContainsKey(relationID))
					{
						_rootIDElements.Add(relationID, rootElementStorage);
					}				
				}

				// Every element that related to the removed ID loses its relation, and with it any
				// cyclic mark, and gets a fresh timestamp. The returned copies let the caller pass
				// those changes on.
				if (_relationIDElements.TryGetValue(visualID, out dict))
				{
					foreach (IVisualElementStorage elementStorage in dict.Values)
					{
						elementStorage.RelationID = null;
						elementStorage.Timestamp = DateTime.Now;
						updateList.Add(elementStorage.ToVisualElement());
						String elementID = ConvertGuidString(elementStorage.ID.ID);
						Dictionary<String, IVisualElementStorage> cyclicOwnerDict;
						if (_cyclicIDElements.TryGetValue(elementID, out cyclicOwnerDict))
						{
							cyclicOwnerDict.Remove(ConvertGuidString(elementStorage.VisualOwnerID != null ? elementStorage.VisualOwnerID.ID : null));
							if (cyclicOwnerDict.Count == 0) _cyclicIDElements.Remove(elementID);
						}
					}
					_relationIDElements.Remove(visualID);
				}
				// A removed root must also leave the root set, or tree queries would list it.
				if (_rootIDElements.ContainsKey(visualID))
				{
					_rootIDElements.Remove(visualID);
				}
				
				_shouldSave = true;
				_lastChanged = DateTime.Now.ToUniversalTime().Ticks;

				return updateList.ToArray();
			}
			finally
			{
                _readerWriterLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Removes the elements.
		/// </summary>
		/// <param name="visualElements"></param>
		/// <returns></returns>
		public VisualElement[] RemoveElements(VisualElement[] visualElements)
		{
			// Every ID is checked before the lock is taken, so one bad entry rejects the whole
			// batch before anything is removed.
			foreach (VisualElement deleteElement in visualElements)
			{
				if (deleteElement.ID != null)
				{
					if (ConvertGuidString(deleteElement.ID.ID).Length == 0)
					{
						throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid ID", FaultType.InvalidID));
					}
				}
				else
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid ID", FaultType.InvalidID));
				}
			}
			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				// Existence and timestamp checks for the whole batch run before the first removal,
				// so a stale or unknown entry faults with nothing changed.
				foreach (VisualElement deleteElement in visualElements)
				{
					String visualID = ConvertGuidString(deleteElement.ID.ID);
					String visualOwnerID = "";
					if (deleteElement.VisualOwnerID != null && deleteElement.VisualOwnerID.ID != null)
					{
						visualOwnerID = ConvertGuidString(deleteElement.VisualOwnerID.ID);
					}

					Dictionary<String, IVisualElementStorage> dict;
					if (!_IDElements.TryGetValue(visualID, out dict))
					{
						throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing ID", FaultType.InvalidID));
					}
					IVisualElementStorage visualElementStorage;
					if (!dict.TryGetValue(visualOwnerID, out visualElementStorage))
					{
						throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing VisualOwnerID", FaultType.InvalidID));
					}
					if (DateTime.Compare(visualElementStorage.Timestamp, deleteElement.Timestamp) > 0)
					{
						throw new FaultException<MapServiceFault>(new MapServiceFault( "Timestamp is to old", FaultType.Timestamp));
					}
				}

				List<VisualElement> removedList = new List<VisualElement>();

				foreach (VisualElement deleteElement in visualElements)
				{
					// Force is required: an earlier removal in the batch resets the timestamps of
					// elements that related to it, and a later batch entry among them would
					// otherwise fail the staleness check.
					List<VisualElement> updateList = new List<VisualElement>(RemoveElement(deleteElement, true));
					// Runs backwards so that removing an entry does not shift the entries still to
					// be visited.
					for (int i = updateList.Count-1; i >= 0; i--)
					{
						VisualElement updateElement = updateList[i];
						String updateVisualID = updateElement.ID.ID;
						String updateOwnerID = "";
						if (updateElement.VisualOwnerID != null && updateElement.VisualOwnerID.ID != null)
						{
							updateOwnerID = updateElement.VisualOwnerID.ID;
						}

						foreach (VisualElement item in visualElements)
						{
							String visualID = item.ID.ID;
							String visualOwnerID = "";
							if (item.VisualOwnerID != null && item.VisualOwnerID.ID != null)
							{
								visualOwnerID = item.VisualOwnerID.ID;
							}
							// Elements that were themselves deleted in this batch are dropped from
							// the update list, so the result holds only survivors whose relation
							// was cleared.
							if (updateVisualID == visualID && updateOwnerID == visualOwnerID)
							{
								updateList.Remove(updateElement);
							}
						}
					}
					removedList.AddRange(updateList);
				}

				return removedList.ToArray();
			}
			finally
			{
                _readerWriterLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Removes the element and child elements.
		/// </summary>
		/// <param name="ID"></param>
		/// <param name="visualOwnerID"></param>
		/// <param name="recursive"></param>
		public void RemoveElementAndChildElements(String ID, String visualOwnerID, bool recursive)
		{
			if (ID != null)
			{
				ID = ConvertGuidString(ID);
				if (ID.Length == 0)
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid ID", FaultType.InvalidID));
			}
			else
				throw new FaultException<MapServiceFault>(new MapServiceFault( "Invalid ID", FaultType.InvalidID));
			visualOwnerID = ConvertGuidString(visualOwnerID);

			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				Dictionary<String, IVisualElementStorage> dict;
				if (!_IDElements.TryGetValue(ID, out dict))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing ID", FaultType.InvalidID));
				}
				IVisualElementStorage visualElementStorage;
				if (!dict.TryGetValue(visualOwnerID, out visualElementStorage))
				{
					throw new FaultException<MapServiceFault>(new MapServiceFault( "Non-existing VisualOwnerID", FaultType.InvalidID));
				}
				// Children are removed before the element itself, while the owner index can still
				// find them through the element's ID. The final removal is forced, so no timestamp
				// check happens here.
				RemoveElementAndChildElementsRecursive(visualElementStorage, recursive);
				RemoveElement(visualElementStorage.ToVisualElement(), true);
			}
			finally
			{
                _readerWriterLock.ReleaseWriterLock();
			}
		}
		/// <summary>
		/// Do recursive operation
		/// </summary>
		/// <param name="visualElementStorage"></param>
		/// <param name="recursive"></param>
		protected void RemoveElementAndChildElementsRecursive(IVisualElementStorage visualElementStorage, bool recursive)
		{
			// Removes the children owned by the given element. With recursive set, it also removes
			// the relation targets that only those children point at, and goes down through them
			// in turn.
			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				Dictionary<String, IVisualElementStorage> dict;
				// Children are found under the element's ID in the owner index.
				if (_ownerIDElements.TryGetValue(ConvertGuidString(visualElementStorage.ID.ID), out dict))
				{
					Dictionary<String, IVisualElementStorage> relationDict, relatedDict;
					List<VisualElement> deleteList = new List<VisualElement>();
					String visualOwnerID;
					foreach (IVisualElementStorage childElementStorage in dict.Values)
					{
						visualOwnerID = "";
						if (childElementStorage.VisualOwnerID != null && childElementStorage.VisualOwnerID.ID != null)
						{
							visualOwnerID = ConvertGuidString(childElementStorage.VisualOwnerID.ID);
						}
						bool remove = true;
						// A child is kept if an element under a different owner relates to it, so
						// links from outside this owner are not left pointing at nothing.
						if (_relationIDElements.TryGetValue(ConvertGuidString(childElementStorage.ID.ID), out relationDict))
						{
							foreach (IVisualElementStorage relatedElementStorage in relationDict.Values)
							{
								String relatedVisualOwnerID = "";
								if (relatedElementStorage.VisualOwnerID != null && relatedElementStorage.VisualOwnerID.ID != null)
								{
									relatedVisualOwnerID = ConvertGuidString(relatedElementStorage.VisualOwnerID.ID);
								}
								if (visualOwnerID != relatedVisualOwnerID)
								{
									remove = false;
								}
							}
						}
						if (remove)
						{
							if (recursive && childElementStorage.RelationID != null && childElementStorage.RelationID.ID != null)
							{
								bool cyclic = false;
								Dictionary<String, IVisualElementStorage> cyclicDict;
								// Cyclic links are not followed, which stops the recursion from
								// coming back to an element already being deleted.
								if (_cyclicIDElements.TryGetValue(ConvertGuidString(childElementStorage.ID.ID), out cyclicDict) && cyclicDict.ContainsKey(visualOwnerID))
								{
									cyclic = true;
								}
								if (!cyclic)
								{
									if (_IDElements.TryGetValue(ConvertGuidString(childElementStorage.RelationID.ID), out relationDict))
									{
										foreach (IVisualElementStorage relatedElementStorage in relationDict.Values)
										{
											// A target is deleted only when this child is its only
											// referrer; a target shared with other elements
											// survives.
											if (_relationIDElements.TryGetValue(ConvertGuidString(relatedElementStorage.ID.ID), out relatedDict) && relatedDict.Count == 1 && relatedDict.ContainsKey(ConvertGuidString(childElementStorage.ID.ID)))
											{
												RemoveElementAndChildElementsRecursive(relatedElementStorage, recursive);
												deleteList.Add(relatedElementStorage.ToVisualElement());
											}
										}
									}
								}
							}
							deleteList.Add(childElementStorage.ToVisualElement());
						}
					}
					for (int i = deleteList.Count - 1; i >= 0; i--)
					{
						// Removal is deferred until the loop ends, because RemoveElement changes
						// the very owner dictionary being enumerated. Going backwards removes each
						// child before the targets queued ahead of it, so the targets no longer
						// have a referrer whose relation would need clearing.
						RemoveElement(deleteList[i], true);
					}
				}
			}
			finally
			{
				_readerWriterLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Element display XML accessed. Can be called by IVisualElementStorage interface
		/// </summary>
		/// <param name="source"></param>
		protected void OnElementDisplayXMLAccessed(IVisualElementStorage source)
		{
			// Map readers share the reader lock, so the list is changed by one of them at a time.
			lock (_cachedDisplayXMLElements)
			{
				// Only elements with a display XML file take part in the cache. New ones go in at
				// index 0, eviction always takes the last index, and an element that loses its file
				// leaves the list.
				if (source.DisplayXMLFileName != null)
				{
					if (!_cachedDisplayXMLElements.Contains(source))
					{
						_cachedDisplayXMLElements.Insert(0, source);
					}
					else
					{
						// An element already cached is not moved by hand; the whole list is re-sorted
						// with the last-accessed comparer instead.
						_cachedDisplayXMLElements.Sort(new DisplayXMLLastAccessedComparer());
					}
					// Example: with the limit at 40, a 41st cached element causes the entry at the end
					// to unload its display XML and leave the list.
					while (_cachedDisplayXMLElements.Count > MaxCachedDisplayXMLLimit)
					{
						IVisualElementStorage visualElementStorage = _cachedDisplayXMLElements[_cachedDisplayXMLElements.Count - 1];
						visualElementStorage.UnloadDisplayXML();
						_cachedDisplayXMLElements.Remove(visualElementStorage);
					}
				}
				else
				{
					_cachedDisplayXMLElements.Remove(source);
				}
			}
		}

		/// <summary>
		/// Load XML elements.
		/// </summary>
		/// <param name="node"></param>
		public void LoadXML(XmlElement node)
		{
			// Rebuilds the indices from a document that GetXML wrote. Root and cyclic membership
			// come from their own sections rather than from running cycle detection again.
			if (node == null) return;

			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				foreach (XmlElement childNode in node)
				{
					if (childNode.Name.Equals(@"visualElement"))
					{
						// Each element is loaded through the factory with the manager's root path,
						// and the dirty flag is put back afterwards, so loading alone does not
						// show up as unsaved change.
						bool prevShouldSave = _shouldSave;
						IVisualElementStorage visualElementStorage = _visualElementStorageFactory.newObject(_rootPath);
						visualElementStorage.LoadXML(childNode);
						// Elements without an ID are skipped without error. Duplicate ID and owner
						// pairs, or a duplicate relation, fault part way through the load.
						if (visualElementStorage.ID != null && !visualElementStorage.ID.ID.Equals(""))
						{
							String visualID = ConvertGuidString(visualElementStorage.ID.ID);
							String visualOwnerID = "";
							if (visualElementStorage.VisualOwnerID != null)
							{
								visualOwnerID = ConvertGuidString(visualElementStorage.VisualOwnerID.ID);
							}
							String relationID = "";
							if (visualElementStorage.RelationID != null)
							{
								relationID = ConvertGuidString(visualElementStorage.RelationID.ID);
							}
							Dictionary<String, IVisualElementStorage> dict;
							if (_IDElements.TryGetValue(visualID, out dict))
							{
								if (dict.ContainsKey(visualOwnerID))
								{
									throw new FaultException<MapServiceFault>(new MapServiceFault( "ID allready in use", FaultType.InvalidID));
								}
								else
								{
									dict.Add(visualOwnerID, visualElementStorage);
								}
							}
							else
							{
								dict = new Dictionary<String, IVisualElementStorage>();
								dict.Add(visualOwnerID, visualElementStorage);
								_IDElements.Add(visualID, dict);
							}
							Dictionary<String, IVisualElementStorage> ownerDict;
							if (_ownerIDElements.TryGetValue(visualOwnerID, out ownerDict))
							{
								ownerDict.Add(visualID, visualElementStorage);
							}
							else
							{
								ownerDict = new Dictionary<String, IVisualElementStorage>();
								ownerDict.Add(visualID, visualElementStorage);
								_ownerIDElements.Add(visualOwnerID, ownerDict);
							}
							if (relationID.Length > 0)
							{
								Dictionary<String, IVisualElementStorage> relDict;
								if (_relationIDElements.TryGetValue(relationID, out relDict))
								{
									if (relDict.ContainsKey(visualID))
									{
										throw new FaultException<MapServiceFault>(new MapServiceFault( "RelationID allready in use", FaultType.InvalidID));
									}
									else
									{
										relDict.Add(visualID, visualElementStorage);
									}
								}
								else
								{
									relDict = new Dictionary<String, IVisualElementStorage>();
									relDict.Add(visualID, visualElementStorage);
									_relationIDElements.Add(relationID, relDict);
								}
							}
							// Fills in entries that an earlier rootElements or cyclicElements
							// section created before this element had been read, so the section
							// order does not matter.
							if (_rootIDElements.ContainsKey(visualID))
							{
								_rootIDElements[visualID] = visualElementStorage;
							}
							if (_cyclicIDElements.ContainsKey(visualID) && _cyclicIDElements[visualID].ContainsKey(visualOwnerID))
							{
								_cyclicIDElements[visualID][visualOwnerID] = visualElementStorage;
							}
							// As on insert, reads of its display XML keep the cache order and limit.
							visualElementStorage.DisplayXMLAccessedEvent += OnElementDisplayXMLAccessed;
							_shouldSave = prevShouldSave;
						}
					}
					else
					{
						// Root entries point at the ownerless element with that ID. If it has not
						// been read yet, a null placeholder is stored and filled in later by the
						// code above.
						if (childNode.Name.Equals(@"rootElements"))
						{
							foreach (XmlElement rootNode in childNode)
							{
								if (rootNode.Name.Equals(@"rootElement") &&	rootNode.HasChildNodes)
								{
									XmlElement id = rootNode["visualID"];
									if (id != null && id.HasChildNodes)
									{
										String visualID = id.InnerText;
										Dictionary<String, IVisualElementStorage> dict;
										IVisualElementStorage visualElementStorage = null;
										if (_IDElements.TryGetValue(visualID, out dict))
										{
											dict.TryGetValue("", out visualElementStorage);
										}
										if (!_rootIDElements.ContainsKey(visualID))
											_rootIDElements.Add(visualID, visualElementStorage);
									}
								}
							}
						}
						else
						{
							// Cyclic entries name an ID and an optional owner; without an owner
							// they point at the ownerless element.
							if (childNode.Name.Equals(@"cyclicElements"))
							{
								foreach (XmlElement cyclicNode in childNode)
								{
									if (cyclicNode.Name.Equals(@"cyclicElement") && cyclicNode.HasChildNodes)
									{
										XmlElement id = cyclicNode["visualID"];
										XmlElement owner = cyclicNode["visualOwnerID"];
										if (id != null && id.HasChildNodes)
										{
											String visualID = ConvertGuidString(id.InnerText);
											String visualOwnerID = "";
											if (owner != null && owner.HasChildNodes)
											{
												visualOwnerID = ConvertGuidString(owner.InnerText);
											}
											Dictionary<String, IVisualElementStorage> dict;
											IVisualElementStorage visualElementStorage = null;
											if (_IDElements.TryGetValue(visualID, out dict))
											{
												dict.TryGetValue(visualOwnerID, out visualElementStorage);
											}
											if (_cyclicIDElements.ContainsKey(visualID))
											{
												_cyclicIDElements[visualID].Add(visualOwnerID, visualElementStorage);
											}
											else
											{
												Dictionary<String, IVisualElementStorage> cyclicOwnerDict = new Dictionary<String, IVisualElementStorage>();
												cyclicOwnerDict.Add(visualOwnerID, visualElementStorage);
												_cyclicIDElements.Add(visualID, cyclicOwnerDict);
											}
										}
									}
								}
							}
						}
					}
				}
			}
			finally
			{
				_readerWriterLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// GetXML and return as string.
		/// </summary>
		/// <returns></returns>
		public string GetXML()
		{
			// The output is built in memory as one root element with no XML declaration, because
			// WriteStartDocument is never called.
			MemoryStream memStream = new MemoryStream();
			XmlTextWriter xWriter = new XmlTextWriter(memStream, Encoding.UTF8);
			xWriter.WriteStartElement("visualElements");

			// Takes the writer lock rather than the reader lock because it clears the dirty flag
			// as part of the same snapshot.
			_readerWriterLock.AcquireWriterLock(Timeout.Infinite);
			try
			{
				foreach (Dictionary<String, IVisualElementStorage> dict in _ownerIDElements.Values)
				{
					foreach (IVisualElementStorage visualElementStorage in dict.Values)
					{
						// Each element writes its own fragment, which is parsed back and copied
						// into the output as a node.
						XmlTextReader xReader = new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(visualElementStorage.GetXML(@"visualElement"))));
						xWriter.WriteNode(xReader, true);
					}
				}
				// Roots and cyclic links are written after all elements, in the order LoadXML
				// expects, so each entry can be tied to an element that has already been read.
				if (_rootIDElements.Count > 0)
				{
					xWriter.WriteStartElement("rootElements");
					foreach (String visualID in _rootIDElements.Keys)
					{
						xWriter.WriteStartElement("rootElement");
						xWriter.WriteElementString("visualID", visualID);
						xWriter.WriteEndElement();
					}
					xWriter.WriteEndElement();
				}
				if (_cyclicIDElements.Count > 0)
				{
					xWriter.WriteStartElement("cyclicElements");
					foreach (Dictionary<String, IVisualElementStorage> dict in _cyclicIDElements.Values)
					{
						foreach (IVisualElementStorage visualElementStorage in dict.Values)
						{
							xWriter.WriteStartElement("cyclicElement");
							xWriter.WriteElementString("visualID", visualElementStorage.ID.ID);
							if (visualElementStorage.VisualOwnerID != null && visualElementStorage.VisualOwnerID.ID != null)
							{
								xWriter.WriteElementString("visualOwnerID", visualElementStorage.VisualOwnerID.ID);
							}							
							xWriter.WriteEndElement();
						}
					}
					xWriter.WriteEndElement();
				}

				// Cleared inside the lock, so a change made during the snapshot cannot be lost
				// between writing and clearing the flag.
				this._shouldSave = false;
			}
			finally
			{
				_readerWriterLock.ReleaseWriterLock();
			}
			// The remaining writes touch only the local writer, so they can run after the lock has
			// been released.
			xWriter.WriteEndElement();
			xWriter.Flush();
			memStream.Seek(0, SeekOrigin.Begin);
			StreamReader reader = new StreamReader(memStream, Encoding.UTF8);
			return reader.ReadToEnd();
		}
	}

	#endregion
}
