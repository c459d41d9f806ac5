using System;
using System.Collections;
using System.Runtime.Serialization;

namespace VideoOS.Central.Server
{
	[DataContract]
	public class MapPlugInType
	{
		protected string		_name;		//Plug-type name
		protected string		_description;//Plug-type description
		protected Guid			_plugInTypeID; //Plug-in TypeID

		protected MapPlugInDevice[]		_mapPlugInDevices;
		protected int			_iconListSize;
		protected byte[][]		_icons16;		// array with icons to be used for parents and devices in menus and List View
		protected byte[][]		_icons24;		// array with icons to be used for parents and devices in menus and List View
		protected byte[][]		_icons32;		// array with icons to be used for parents and devices in menus and List View

		protected Hashtable		_contextMenu;	// PlugInTypeContextMenu

		#region ctor
		public MapPlugInType()
		{
		}

		public MapPlugInType(string name, string description, Guid plugInTypeID, MapPlugInDevice[] mapPlugInDevices,
							int iconListSize, byte[][] icons16, byte[][] icons24, byte[][] icons32,
							Hashtable contextMenu
			)
		{
			this.Name = name;
			this.Description = description;
			this.PlugInTypeID = plugInTypeID;
			this.MapPlugInDevices = mapPlugInDevices;
			this.IconListSize = iconListSize;
			this.Icons16 = icons16;
			this.Icons24 = icons24;
			this.Icons32 = icons32;
			this.ContextMenu = contextMenu;
		}
		#endregion
		
		#region properties
		/// <summary>
        /// Name property
        /// </summary>
        [DataMember]
        public virtual string Name
        {
            get { return _name; }
            set 
            { 
                _name = value; 
            }
        }

		/// <summary>
        /// Description property
        /// </summary>
        [DataMember]
        public virtual string Description
        {
            get { return _description; }
            set 
            { 
                _description = value; 
            }
        }

		/// <summary>
        /// PlugIn TypeID property
        /// </summary>
        [DataMember]
        public virtual Guid PlugInTypeID
        {
            get { return _plugInTypeID; }
            set 
            { 
                _plugInTypeID = value; 
            }
        }
		[DataMember]
		public virtual MapPlugInDevice[] MapPlugInDevices
		{
			get {return _mapPlugInDevices;}
			set	{_mapPlugInDevices = value;}
		}
		[DataMember]
		public virtual int IconListSize
		{
			get {return _iconListSize;}
			set	{_iconListSize = value;}
		}
		[DataMember]
		public virtual byte[][] Icons16
		{
			get {return _icons16;}
			set	{_icons16 = value;}
		}
		[DataMember]
		public virtual byte[][] Icons24
		{
			get {return _icons24;}
			set	{_icons24 = value;}
		}
		[DataMember]
		public virtual byte[][] Icons32
		{
			get {return _icons32;}
			set	{_icons32 = value;}
		}
		[DataMember]
		public virtual Hashtable ContextMenu
		{
			get {return _contextMenu;}
			set	{_contextMenu = value;}
		}

		#endregion
	
	}
}
