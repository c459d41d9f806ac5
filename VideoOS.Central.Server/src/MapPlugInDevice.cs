/*
 * Serialisable description of one plug-in device on a map: its name, Guid, parent Guid and icon
 * index. Only the four properties carry [DataMember], so the data contract serializer reads and
 * writes them rather than the protected fields. The properties are virtual, so subclasses can
 * override them.
 */
using System;
using System.Runtime.Serialization;

namespace VideoOS.Central.Server
{
	[DataContract]
	public class MapPlugInDevice
	{

		#region ctor
		/// <summary>
		/// The parameterless constructor leaves Name null, both Guids empty and IconIndex 0.
		/// </summary>
		public MapPlugInDevice()
		{
		}


		/// <summary>
		/// Sets all four values through the properties, so any overrides in subclasses run.
		/// </summary>
		public MapPlugInDevice(string name, Guid id, Guid parent, int iconIndex)
		{
			this.Name = name;
			this.ID = id;
			this.Parent = parent;
			this.IconIndex = iconIndex;
		}
		#endregion

		#region properties
		protected string _name;//Plug-instance name

		protected Guid _ID; //Plug-in instance ID

		/// <summary>
		/// Guid of the item this device sits under.
		/// </summary>
		protected Guid _parent;

		protected int _iconIndex;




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
        /// ID property
        /// </summary>
        [DataMember]
        public virtual Guid ID
        {
            get { return _ID; }
            set 
            { 
                _ID = value; 
            }
        }            
        /// <summary>
        /// parent property
        /// </summary>
        [DataMember]
        public virtual Guid Parent
        {
            get { return _parent; }
            set 
            { 
                _parent = value; 
            }
        }
        /// <summary>
        /// IconIndex property
        /// </summary>
        [DataMember]
        public virtual int IconIndex
        {
            get { return _iconIndex; }
            set 
            { 
                _iconIndex = value; 
            }
        }
		#endregion
	
	}
}
