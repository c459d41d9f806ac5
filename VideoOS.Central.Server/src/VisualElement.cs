using System;
using System.Runtime.Serialization;

namespace VideoOS.Central.Server
{
	[DataContract]
	public class VisualElement
	{

		/// <summary>
		/// The ID of a MapChildID or a hotspot_id
		/// </summary>
		protected TypeID _ID;

		/// <summary>
		/// Id of the map element
		/// </summary>
		protected TypeID _visualOwnerID;

		/// <summary>
		/// The relation id. This id is for connection to the typeid of the view.
		/// </summary>
		protected TypeID _relationID;   

		/// <summary>
		/// The display parameters for the visual
		/// </summary>
		protected string _displayXML;

		/// <summary>
		/// Visual Name
		/// </summary>
		protected string _name;

		/// <summary>
		/// Bounds of the visual
		/// </summary>
		protected Bounds _bounds;

		/// <summary>
		/// Timestamp 
		/// </summary>
		protected DateTime _timestamp;

		#region constructors

		/// <summary>
		/// Empty visual
		/// </summary>
		public VisualElement()
		{
		}

		/// <summary>
		/// Visual with all values set
		/// </summary>
		public VisualElement(TypeID ID, TypeID visualOwnerID, TypeID relationID, string displayXML, string name, Bounds bounds)
		{
			this.ID = ID;
			this.VisualOwnerID = visualOwnerID;
			this.RelationID = relationID;
			this.DisplayXML = displayXML;
			this.Name = name;
			this.Bounds = bounds;
		}

		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="visualElement"></param>
		public VisualElement(VisualElement visualElement)
		{
			this.ID = null;
			if (visualElement.ID != null)
				this.ID = new TypeID(visualElement.ID);
			this.VisualOwnerID = null;
			if (visualElement.VisualOwnerID != null)
				this.VisualOwnerID = new TypeID(visualElement.VisualOwnerID);
			this.RelationID = null;
			if (visualElement.RelationID != null)
				this.RelationID = new TypeID(visualElement.RelationID);
			this.DisplayXML = visualElement.DisplayXML;
			this.Name = visualElement.Name;
			this.Bounds = null;
			if (visualElement.Bounds != null)
				this.Bounds = new Bounds(visualElement.Bounds);
			this.Timestamp = visualElement.Timestamp;
		}

		#endregion
		
		#region properties

		/// <summary>
		/// ID of the map element
		/// </summary>
		[DataMember]
		public virtual TypeID VisualOwnerID
		{
			get{return _visualOwnerID;}
			set {_visualOwnerID = value;}
		}

		/// <summary>
		/// The id of the visual
		/// </summary>
		[DataMember]
		public virtual TypeID ID
		{
			get{return _ID;}
			set {_ID = value;}
		}

		/// <summary>
		/// Id of the view
		/// </summary>
		[DataMember]
		public virtual TypeID RelationID
		{
			get{return _relationID;}
			set {_relationID = value;}
		}   

		/// <summary>
		/// The display parameters for the visual
		/// </summary>
		[DataMember]
		public virtual string DisplayXML
		{
			get{return _displayXML;}
			set {_displayXML = value;}
		}

		/// <summary>
		/// The name of the visual
		/// </summary>
		[DataMember]
		public virtual string Name
		{
			get{return _name;}
			set {_name = value;}
		}

		/// <summary>
		/// Bounds of the visual
		/// </summary>
		[DataMember]
		public virtual Bounds Bounds
		{
			get{return _bounds;}
			set {_bounds = value;}
		}

		/// <summary>
		/// Timestamp
		/// </summary>
		[DataMember]
		public virtual DateTime Timestamp
		{
			get{return _timestamp;}
			set{_timestamp = value;}
		}
		#endregion
	
	}

}
