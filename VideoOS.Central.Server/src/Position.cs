/*
 * A position made of latitude, longitude, altitude and angle, sent as a WCF data contract. Each of
 * the four properties is a DataMember, so all of them are serialized.
 */
using System.Runtime.Serialization;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// Use the class when defining Bounds.POSITION for a visual element.
	/// </summary>
	[DataContract]
	public class Position
	{
		[DataMember]
		public virtual double Latitude { get { return _latitude; } set { _latitude = value; } }
		[DataMember]
		public virtual double Longitude { get { return _longitude; } set { _longitude = value; } }
		[DataMember]
		public virtual double Altitude { get { return _altitude; } set { _altitude = value; } }
		[DataMember]
		public virtual double Angle { get { return _angle; } set { _angle = value; } }

		protected   double			_latitude;
		protected	double			_longitude;
		protected	double			_altitude;
		protected	double			_angle;

		public Position()
		{
		}

		/// <summary>
		/// Copies all four values through the virtual setters, so overrides in subclasses run. A
		/// null argument throws NullReferenceException.
		/// </summary>
		public Position(Position position)
		{
			Latitude = position.Latitude;
			Longitude = position.Longitude;
			Altitude = position.Altitude;
			Angle = position.Angle;
		}
	}
}
