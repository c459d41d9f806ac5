using System;
using System.IO;
using System.Xml;
using System.Text;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// VisualElementStorage is a storage format for VisualElement. It is semantically equal to VisualElement which it can generated back to again.
	/// </summary>
	public class VisualElementStorage : IVisualElementStorage
	{
		protected ITypeIDStorage	_ID					= null;
		protected ITypeIDStorage	_visualOwnerID		= null;
        protected ITypeIDStorage    _relationID         = null;
        protected string			_displayXML			= null;
		protected string			_name				= null;
		protected IBoundsStorage	_bounds				= null;
		protected string			_displayXMLFileName = null;
		protected string			_rootPath			= null;
		protected long				_displayXMLLastAccess = 0;
		protected DateTime			_timestamp			= DateTime.MinValue;
		public	  event				VisualElementEventHandler DisplayXMLAccessedEvent;

		protected readonly ITypeIDStorageFactory _typeIDStorageFactory = new TypeIDStorageFactory();
		protected readonly IBoundsStorageFactory _boundsStorageFactory = new BoundsStorageFactory();

		/// <summary>
		/// Initializes an empty instance of the VisualElementStorage class
		/// </summary>
		public VisualElementStorage()
		{
		}

		/// <summary>
		/// Initializes an empty instance of the VisualElementStorage class with the specified RootPath
		/// </summary>
		public VisualElementStorage(string rootPath)
		{
			_rootPath = rootPath;
			Timestamp = DateTime.Now;
		}

		/// <summary>
		/// Initializes an empty instance of the VisualElementStorage class with the specified RootPath, ITypeIDStorageFactory and IBoundsStorageFactory
		/// </summary>
		public VisualElementStorage(string rootPath, ITypeIDStorageFactory typeIDStorageFactory, IBoundsStorageFactory boundsStorageFactory)
		{
			_typeIDStorageFactory = typeIDStorageFactory;
			_boundsStorageFactory = boundsStorageFactory;
			_rootPath = rootPath;
			Timestamp = DateTime.Now;
		}

		/// <summary>
		/// Initializes a new instance of the VisualElementStorage class with VisualElement as an argument.
		/// </summary>
		/// <param name="visualElement">A original visualElement to be copied</param>
		public VisualElementStorage(string rootPath, VisualElement visualElement)
		{
			_rootPath = rootPath;
			ID = null;
			if (visualElement.ID != null)
			{
				ID = _typeIDStorageFactory.copyObject(visualElement.ID);
			}
			VisualOwnerID = null;
			if (visualElement.VisualOwnerID != null)
			{
				VisualOwnerID = _typeIDStorageFactory.copyObject(visualElement.VisualOwnerID);
			}
            RelationID = null;
            if (visualElement.RelationID != null)
            {
                RelationID = _typeIDStorageFactory.copyObject(visualElement.RelationID);
            }
            DisplayXML = visualElement.DisplayXML;
			Name = visualElement.Name;
			Bounds = null;
			if (visualElement.Bounds != null)
			{
				Bounds = _boundsStorageFactory.copyObject(visualElement.Bounds);
			}
			Timestamp = visualElement.Timestamp;
		}

		/// <summary>
		/// Initializes a new instance of the VisualElementStorage class with specified 
		/// ITypeIDStorageFactory, IBoundsStorageFactory and VisualElement as arguments.
		/// </summary>
		/// <param name="visualElement">A original visualElement to be copied</param>
		/// <param name="typeIDStorageFactory">Specified ITypeIDStorageFactory</param>
		/// <param name="boundsStorageFactory">Specified IBoundsStorageFactory</param>
		public VisualElementStorage(string rootPath, VisualElement visualElement, ITypeIDStorageFactory typeIDStorageFactory, IBoundsStorageFactory boundsStorageFactory)
		{
			_typeIDStorageFactory = typeIDStorageFactory;
			_boundsStorageFactory = boundsStorageFactory;
			_rootPath = rootPath;
			ID = null;
			if (visualElement.ID != null)
			{
				ID = _typeIDStorageFactory.copyObject(visualElement.ID);
			}
			VisualOwnerID = null;
			if (visualElement.VisualOwnerID != null)
			{
				VisualOwnerID = _typeIDStorageFactory.copyObject(visualElement.VisualOwnerID);
			}
            RelationID = null;
            if (visualElement.RelationID != null)
            {
                RelationID = _typeIDStorageFactory.copyObject(visualElement.RelationID);
            }
            DisplayXML = visualElement.DisplayXML;
			Name = visualElement.Name;
			Bounds = null;
			if (visualElement.Bounds != null)
			{
				Bounds = _boundsStorageFactory.copyObject(visualElement.Bounds);
			}
			Timestamp = visualElement.Timestamp;
		}

		/// <summary>
		/// Updates the current instance with VisualElement as an argument.
		/// </summary>
		/// <param name="visualElement">A original visualElement to be copied</param>
		public virtual void Update(VisualElement visualElement)
		{
			ID = null;
			if (visualElement.ID != null)
			{
				ID = _typeIDStorageFactory.copyObject(visualElement.ID);
			}
			VisualOwnerID = null;
			if (visualElement.VisualOwnerID != null)
			{
				VisualOwnerID = _typeIDStorageFactory.copyObject(visualElement.VisualOwnerID);
			}
            RelationID = null;
            if (visualElement.RelationID != null)
            {
                RelationID = _typeIDStorageFactory.copyObject(visualElement.RelationID);
            }
            DisplayXML = visualElement.DisplayXML;
			Name = visualElement.Name;
			Bounds = null;
			if (visualElement.Bounds != null)
			{
				Bounds = _boundsStorageFactory.copyObject(visualElement.Bounds);
			}
			Timestamp = visualElement.Timestamp;
		}


		/// <summary>
		/// Gets the rootPath.
		/// </summary>
		/// <remarks>
		/// Returns <b>null</b> if the value has not been specified
		/// </remarks>
		public virtual string RootPath
		{
			get{return _rootPath;}
		}

		/// <summary>
		/// Gets or sets an ID3 which contain information about visual owner
		/// </summary>
		public virtual ITypeIDStorage VisualOwnerID
		{
			get{return _visualOwnerID;}
			set{_visualOwnerID = value;}
		}

		/// <summary>
		/// Gets or sets an ID3 which uniquly identifies this instance
		/// </summary>
		public virtual ITypeIDStorage ID
		{
			get{return _ID;}
			set{_ID = value;}
		}

        /// <summary>
        /// Gets or sets an ID3 which contain information about relation type
        /// </summary>
        public virtual ITypeIDStorage RelationID
        {
            get { return _relationID; }
            set { _relationID = value; }
        }

		/// <summary>
		/// Gets or sets the displayXML
		/// </summary>
		/// <remarks>
		/// Returns <b>null</b> if DisplayXML has not been specified
		/// </remarks>
		public virtual string DisplayXML
		{
			get
			{
				string displayXML = _displayXML;
        
				if (displayXML == null && _displayXMLFileName != null)
				{
					StreamReader reader = new StreamReader(_rootPath + "displaydata\\" + _displayXMLFileName);
					try
					{
						displayXML = reader.ReadToEnd();
						_displayXML = displayXML;
					}
					finally
					{
						reader.Close();
					}
				}

				_displayXMLLastAccess = DateTime.Now.ToUniversalTime().Ticks;
				if (DisplayXMLAccessedEvent != null) DisplayXMLAccessedEvent(this);
				return displayXML;
			}
			set
			{
				if (_displayXMLFileName != null)
				{
					File.Delete(_rootPath + "displaydata\\" + _displayXMLFileName);
				}

				if (value != null)
				{
					if (_displayXMLFileName == null)
					{
						bool found = false;
						while (!found)
						{
							_displayXMLFileName = Guid.NewGuid().ToString();
							if (!File.Exists(_rootPath + "displaydata\\" + _displayXMLFileName))
							{
								found = true;
							}
						}
					}
					StreamWriter writer = new StreamWriter(_rootPath + "displaydata\\" + _displayXMLFileName);
					try
					{
						writer.Write(value);
					}
					finally
					{
						writer.Close();
					}
					_displayXML = value;
				}
				else
				{
					_displayXMLFileName = null;
					_displayXML = null;
				}
				_displayXMLLastAccess = DateTime.Now.ToUniversalTime().Ticks;
				if (DisplayXMLAccessedEvent != null) DisplayXMLAccessedEvent(this);
			}
		}

		/// <summary>
		/// Gets or sets the name
		/// </summary>
		/// <remarks>
		/// Returns <b>null</b> if Name has not been specified
		/// </remarks>
		public virtual string Name
		{
			get{return _name;}
			set{_name = value;}
		}

		/// <summary>
		/// Gets or sets the bounds
		/// </summary>
		/// <remarks>
		/// Returns <b>null</b> if Bounds has not been specified
		/// </remarks>
		public virtual IBoundsStorage Bounds
		{
			get{return _bounds;}
			set{_bounds = value;}
		}

		/// <summary>
		/// Gets the displayXMLFileName
		/// </summary>
		/// <remarks>
		/// Returns <b>null</b> if DisplayXMLFileName has not been specified
		/// </remarks>
		public virtual string DisplayXMLFileName
		{
			get{return _displayXMLFileName;}
		}

		/// <summary>
		/// Gets the time of the last access to the displayXML, in UTC ticks
		/// </summary>
		/// <remarks>
		/// Returns 0 if DisplayXMLLastAccess has not been specified
		/// </remarks>
		public virtual long DisplayXMLLastAccess
		{
			get{return _displayXMLLastAccess;}
		}


		/// <summary>
		/// Gets the creation Timestamp of the element, based on when it was added to the server.
		/// </summary>
		public virtual DateTime Timestamp
		{
			get { return _timestamp; }
			set { _timestamp = value; }
		}

		/// <summary>
		///	Deletes the DisplayXMLFile
		/// </summary>
		public virtual void DeleteDisplayXML()
		{
			if (_displayXMLFileName != null)
			{
				File.Delete(_rootPath + "displaydata\\" + _displayXMLFileName);
				_displayXMLFileName = null;
			}
		}

		/// <summary>
		///	Unloads the DisplayXMLFile
		/// </summary>
		/// <remarks> the DisplayXMLFile remains, to release memory</remarks> 
		public virtual void UnloadDisplayXML()
		{
			_displayXML = null;
		}

		/// <summary>
		/// Loads this instance from a XML representation the instance.
		/// </summary>
		/// <param name="node">A XML representation of a instance created with the GetXML method</param>
		public virtual void LoadXML(XmlElement node)
		{
			XmlElement tempNode;

			tempNode = node["visualID"];
			if (tempNode != null)
			{
				ITypeIDStorage tempID = _typeIDStorageFactory.newObject();
				tempID.LoadXML(tempNode);

				_ID = tempID;
			}
			tempNode = node["visualOwnerID"];
			if (tempNode != null)
			{
				ITypeIDStorage tempVisualOwnerID = _typeIDStorageFactory.newObject();
				tempVisualOwnerID.LoadXML(tempNode);

				_visualOwnerID = tempVisualOwnerID;
			}
			tempNode = node["relationID"];
			if (tempNode != null)
			{
				ITypeIDStorage tempRelationID = _typeIDStorageFactory.newObject();
				tempRelationID.LoadXML(tempNode);

				_relationID = tempRelationID;
			}
			tempNode = node["displayXMLFileName"];
			if (tempNode != null && tempNode.HasChildNodes)
			{
				_displayXMLFileName = tempNode.InnerText;
			}
			tempNode = node["name"];
			if (tempNode != null && tempNode.HasChildNodes)
			{
				_name = tempNode.InnerText;
			}
			tempNode = node["bounds"];
			if (tempNode != null)
			{
				IBoundsStorage tempBounds = _boundsStorageFactory.newObject();
				tempBounds.LoadXML(tempNode);

				_bounds = tempBounds;
			}
		}

		/// <summary>
		/// Gets the XML representation of this instance
		/// </summary>
		/// <param name="rootName">The name of the root element</param>
		/// <returns>A string containing the XML representation of this instance</returns>
		public virtual string GetXML(string rootName)
		{
			MemoryStream		stream = new MemoryStream();
			XmlTextWriter		writer = new XmlTextWriter(stream, Encoding.UTF8);

			writer.WriteStartElement(rootName);

			if (_ID != null)
			{
				writer.WriteNode(new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(_ID.GetXML("visualID")))), true);
			}
			if (_visualOwnerID != null)
			{
				writer.WriteNode(new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(_visualOwnerID.GetXML("visualOwnerID")))), true);
			}
			if (_relationID != null)
			{
				writer.WriteNode(new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(_relationID.GetXML("relationID")))), true);
			}
			if (_displayXMLFileName != null)
			{
				writer.WriteElementString("displayXMLFileName", _displayXMLFileName);
			}
			if (_name != null)
			{
				writer.WriteElementString("name", _name);
			}
			if (_bounds != null)
			{
				writer.WriteNode(new XmlTextReader(new MemoryStream(Encoding.UTF8.GetBytes(_bounds.GetXML("bounds")))), true);
			}
			writer.WriteEndElement();
			writer.Flush();

			stream.Seek(0, SeekOrigin.Begin);
			return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
		}

		/// <summary>
		/// Gets a VisualElement view of this instance
		/// </summary>
		/// <returns>A VisualElement view of this instance</returns>
		public virtual VisualElement ToVisualElement()
		{
			VisualElement ve = new VisualElement();
			if (ID != null) { ve.ID = new TypeID(ID.ToTypeID()); }
			if (VisualOwnerID != null) { ve.VisualOwnerID = new TypeID(VisualOwnerID.ToTypeID()); }
			if (RelationID != null) { ve.RelationID = new TypeID(RelationID.ToTypeID()); }
			ve.Name = Name;
			ve.DisplayXML = DisplayXML;
			if (Bounds != null) { ve.Bounds = new Bounds(Bounds.ToBounds()); }
			ve.Timestamp = Timestamp;
			return ve;
		}
	}
}
