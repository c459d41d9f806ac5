/*
 * Defines two data-contract types for hierarchy trees. TypeID pairs a string id with a type Guid.
 * TypeForTree is one tree node holding its own TypeID, its visual owner's TypeID, a display name
 * and a cyclic flag. Only the DataMember properties are serialized, and nodes point to their
 * owners by id rather than by object reference.
 */
using System;
using System.Runtime.Serialization;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Guid with type, try to know the meaning of it.
	/// </summary>
	[DataContract]
	public class TypeID
	{
		/// <summary>
		/// String representing the guid.
		/// </summary>
		protected string _ID;
		/// <summary>
		/// The type of the object
		/// </summary>
		protected Guid _type;

		/// <summary>
		/// The string representing the guid.
		/// </summary>
		[DataMember]
		public virtual string ID
		{
			get { return _ID; }
			set { _ID = value; }
		}

		/// <summary>
		/// The TypeId of the corresponding object.
		/// </summary>
		[DataMember]
		public virtual Guid Type
		{
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// Default Constructor
		/// </summary>
		public TypeID()
		{
		}

		/// <summary>
		/// Initializing
		/// </summary>
		/// <param name="ID">the guid</param>
		/// <param name="type">the type</param>
		public TypeID(string ID, Guid type)
		{
			// Assignments go through the virtual properties, so a subclass override of ID or Type
			// also applies during construction.
			this.ID = ID;
			this.Type = type;
		}

		/// <summary>
		/// Copy consructor
		/// </summary>
		/// <param name="typeID"></param>
		public TypeID(TypeID typeID)
		{
			// Copies the id string reference and the Guid value; a null typeID throws.
			this.ID = typeID.ID;
			this.Type = typeID.Type;
		}
	}

	/// <summary>
	/// Representation of one node in a hierarchical tree.
	/// </summary>
	[DataContract]
	public class TypeForTree
	{
		/// <summary>
		/// Used for controlling how an item/category should show.
		/// </summary>
		private TypeID _visualOwnerID;
		/// <summary>
		/// The ID of the node.
		/// </summary>
		private TypeID _ID;
		/// <summary>
		/// Name (user friendly) of node.
		/// </summary>
		private string _name;
		/// <summary>
		/// Is the node cyclic.
		/// </summary>
		private bool _isCyclic;

		/// <summary>
		/// VisualOwner identifies an object, server or category, that the tree item belongs to.
		/// </summary>
		[DataMember]
		public TypeID VisualOwnerID
		{
			// DataContractSerializer creates objects without running a constructor, so a
			// deserialized node gets its values only through these setters.
			get { return _visualOwnerID; }
			set { _visualOwnerID = value; }
		}

		/// <summary>
		/// Identifies the object name and guid.
		/// </summary>
		[DataMember]
		public TypeID ID
		{
			get { return _ID; }
			set { _ID = value; }
		}

		/// <summary>
		/// User friendly name of object, should only be used for displaying it.
		/// </summary>
		[DataMember]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// Is the node last in the hierarchy.
		/// </summary>
		[DataMember]
		public bool IsCyclic
		{
			get { return _isCyclic; }
			set { _isCyclic = value; }
		}

		/// <summary>
		/// Create one element in a hierarchical tree
		/// </summary>
		/// <param name="ID">the object name, type and guid</param>
		/// <param name="visualOwnerID">the parents name, type and guid</param>
		/// <param name="name">the user friendly name</param>
		/// <param name="isCyclic">is the item cyclic or last in sequence</param>
		public TypeForTree(TypeID ID, TypeID visualOwnerID, string name, bool isCyclic)
		{
			// The TypeID objects are stored by reference, so later changes to them show in this
			// node.
			_ID = ID;
			this._visualOwnerID = visualOwnerID;
			this._name = name;
			this._isCyclic = isCyclic;
		}
	}
}
