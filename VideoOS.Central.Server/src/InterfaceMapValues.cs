/*
 * Defines two WCF data contracts for the map service: a fault carrying a description and a
 * FaultType, and a bounding box made of two Position values with a flag for real GPS coordinates.
 * Both expose their state through DataMember properties, so that state crosses the service
 * boundary. Bounds has virtual properties over protected fields, and a copy constructor that
 * builds new positions instead of sharing the source's.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.Runtime.Serialization;
using VideoOS.Central.Shared.Command;
using VideoOS.Central.Shared.Alarm;
using VideoOS.Central.Server;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace VideoOS.Central.Server
{	
    /// <summary>
    /// Describes a fault reported by the map service
    /// </summary>
	[DataContract]
    public class MapServiceFault
    {
        /// <summary>
        /// Backing fields only. The DataMember properties, not these fields, define what is
        /// serialized.
        /// </summary>
        string _errorDescribtion;
        FaultType _faultType;

		/// <summary>
		/// The data member name defaults to the property name as spelled, so renaming the property
		/// changes the contract that clients see.
		/// </summary>
		[DataMember]
        public string ErrorDescribtion
        {
            get { return _errorDescribtion; }
            set { _errorDescribtion = value; }
        }

		[DataMember]
        public FaultType ErrorReason
        {
            get { return _faultType; }
            set { _faultType = value; }
        }

        /// <summary>
        /// Initializes a new instance of the MapServiceFault class with the specified errorDescribtion and errorReason
        /// </summary>
        /// <param name="errorDescribtion"></param>
        /// <param name="errorReason"></param>
        public MapServiceFault(string errorDescribtion, FaultType errorReason)
        {
            _errorDescribtion = errorDescribtion;
            _faultType = errorReason;
        }
    }

    /// <summary>
    /// Define a bound of map
    /// </summary>
	[DataContract]
    public class Bounds
    {
        /// <summary>
        /// the value indicates the Upper Left corner of the bounding box in deegre.(Google maps) or CenterPosition in pixel position(MapInfo)
        /// </summary>
        protected Position _upperLeftOrCenterPosition;

        /// <summary>
        /// The value indicates the Lower Right corner of the bounding box in deegre.(Google maps)) or the Bounds position in pixel position(MapInfo)
        /// </summary>
        protected Position _lowerRightPosition;

        /// <summary> 
        /// The value indicates the coordination value is real GPS setted by user or just some fake value calculated automaticly
        /// </summary>
        protected bool _isRealGPS = false;

        /// <summary>
        /// The value indicates the Upper Left corner of the bounding box in deegre.(Google maps) or CenterPosition in pixel position(MapInfo)
        /// </summary>
		[DataMember]
        public virtual Position UpperLeftOrCenterPosition
        {
            // There are no checks here, so either position may be null; the copy constructor below
            // allows for that.
            set { _upperLeftOrCenterPosition = value; }
            get { return _upperLeftOrCenterPosition; }
        }

        /// <summary>
        /// The value indicates the Lower Right corner of the bounding box in deegre.(Google maps)) or the Bounds position in pixel position(MapInfo)
        /// </summary>        
		[DataMember]
        public virtual Position LowerRightPosition
        {
            set { _lowerRightPosition = value; }
            get { return _lowerRightPosition; }
        }

        /// <summary> 
        /// The value indicates the coordination value is real GPS setted by user or just some fake value calculated automaticly
        /// </summary>
		[DataMember]
        public virtual bool IsRealGPS
        {
            // Defaults to false unless a caller or the copy constructor sets it.
            set { _isRealGPS = value; }
            get { return _isRealGPS; }
        }

        /// <summary>
        /// Initializes a new instance of the Bounds class
        /// </summary>
        public Bounds()
        { }

        /// <summary>
        /// Initializes a new instance of the Bounds class from existing bounds.
        /// </summary>
        /// <param name="bounds"></param>
        public Bounds(Bounds bounds)
        {
            // Each non-null position is rebuilt through Position's copy constructor, so the new
            // Bounds holds its own Position objects rather than the source's references. A null
            // position stays null, and a null bounds argument throws NullReferenceException.
            if (bounds.UpperLeftOrCenterPosition != null)
            {
                // Assigned through the virtual property, so a derived class's override of the
                // setter runs here, before that class's own constructor body.
                UpperLeftOrCenterPosition = new Position(bounds.UpperLeftOrCenterPosition);
            }
            if (bounds.LowerRightPosition != null)
            {
                LowerRightPosition = new Position(bounds.LowerRightPosition);
            }
            IsRealGPS = bounds.IsRealGPS;
        }

    }
}
