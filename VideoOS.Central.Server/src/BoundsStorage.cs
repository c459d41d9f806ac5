using System;
using System.Xml;
using System.IO;
using System.Text;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// BoundsStorage is a storage format for Bounds. It is semantically equal to Bounds which it can generated back to again.
	/// </summary>
	public class BoundsStorage : IBoundsStorage
	{
		protected IPositionStorage	_upperLeftOrCenterPosition	= null;
		protected IPositionStorage	_lowerRightPosition			= null;
		protected bool				_isRealGPS					= false;

		protected readonly IPositionStorageFactory	_positionStorageFactory = new PositionStorageFactory();

		/// <summary>
		/// Initializes an empty instance of the BoundsStorage class
		/// </summary>
		public BoundsStorage()
		{
		}

		/// <summary>
		/// Initializes a new instance of the BoundsStorage class with Bounds as an argument.
		/// </summary>
		/// <param name="bounds">A original bounds to be copied</param>
		public BoundsStorage(Bounds bounds)
		{
			UpperLeftOrCenterPosition = null;
			if (bounds.UpperLeftOrCenterPosition != null)
			{
				UpperLeftOrCenterPosition = _positionStorageFactory.copyObject(bounds.UpperLeftOrCenterPosition);
			}
			LowerRightPosition = null;
			if (bounds.LowerRightPosition != null)
			{
				LowerRightPosition = _positionStorageFactory.copyObject(bounds.LowerRightPosition);
			}
			IsRealGPS = bounds.IsRealGPS;
		}

		/// <summary>
		/// Initializes an empty instance of the BoundsStorage class with the specified PositionStorageFactory
		/// </summary>
		public BoundsStorage(IPositionStorageFactory positionStorageFactory)
		{
			_positionStorageFactory = positionStorageFactory;
		}

		/// <summary>
		/// Initializes a new instance of the BoundsStorage class with specified 
		/// IPositionStorageFactory and Bounds as arguments.
		/// </summary>
		/// <param name="bounds">A original bounds to be copied</param>
		/// <param name="positionStorageFactory">Specified IPositionStorageFactory</param>
		public BoundsStorage(IPositionStorageFactory positionStorageFactory, Bounds bounds)
		{
			if (positionStorageFactory != null)
			{
				_positionStorageFactory = positionStorageFactory;
			}
			UpperLeftOrCenterPosition = null;
			if (bounds.UpperLeftOrCenterPosition != null)
			{
				UpperLeftOrCenterPosition = _positionStorageFactory.copyObject(bounds.UpperLeftOrCenterPosition);
			}
			LowerRightPosition = null;
			if (bounds.LowerRightPosition != null)
			{
				LowerRightPosition = _positionStorageFactory.copyObject(bounds.LowerRightPosition);
			}
			IsRealGPS = bounds.IsRealGPS;
		}

		/// <summary>
		/// Gets or sets a IPositionStorage
		/// </summary>
		public virtual IPositionStorage UpperLeftOrCenterPosition
		{
			get{return _upperLeftOrCenterPosition;}
			set{_upperLeftOrCenterPosition = value;}
		}

		/// <summary>
		/// Gets or sets a IPositionStorage
		/// </summary>
		public virtual  IPositionStorage LowerRightPosition
		{
			get{return _lowerRightPosition;}
			set{_lowerRightPosition = value;}
		}

		/// <summary>
		/// Returns true if selected area is a real GPS area, false if it is a relative area, in which Upper-left corner has lat, lon and Lower-right corner has angle, alt
		/// </summary>
		public virtual bool IsRealGPS
		{
			get{return _isRealGPS;}
			set{_isRealGPS = value;}
		}

		/// <summary>
		/// Loads this instance from a XML representation the instance.
		/// </summary>
		/// <param name="node">A XML representation of a instance created with the GetXML method</param>
		public virtual void LoadXML(XmlElement node)
		{
			XmlElement tempNode;

			tempNode = node["upperLeftOrCenterPosition"];
			if (tempNode != null)
			{
				IPositionStorage tempUpperLeftOrCenterPosition = _positionStorageFactory.newObject();
				tempUpperLeftOrCenterPosition.LoadXML(tempNode);

				_upperLeftOrCenterPosition = tempUpperLeftOrCenterPosition;
			}
			tempNode = node["lowerRightPosition"];
			if (tempNode != null)
			{
				IPositionStorage tempLowerRightPosition = _positionStorageFactory.newObject();
				tempLowerRightPosition.LoadXML(tempNode);

				_lowerRightPosition = tempLowerRightPosition;
			}
			tempNode = node["isRealGPS"];
			if (tempNode != null)
			{
				_isRealGPS = tempNode.InnerText.ToLower().Equals("true");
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

			if (_upperLeftOrCenterPosition != null)
			{
				writer.WriteNode(new XmlTextReader(new MemoryStream(Encoding.Default.GetBytes(_upperLeftOrCenterPosition.GetXML("upperLeftOrCenterPosition")))), true);
			}
			if (_lowerRightPosition != null)
			{
				writer.WriteNode(new XmlTextReader(new MemoryStream(Encoding.Default.GetBytes(_lowerRightPosition.GetXML("lowerRightPosition")))), true);
			}
			writer.WriteElementString("isRealGPS", _isRealGPS.ToString());

			writer.WriteEndElement();
			writer.Flush();

			stream.Seek(0, SeekOrigin.Begin);
			return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
		}

		/// <summary>
		/// Gets a Bounds view of this instance
		/// </summary>
		/// <returns>A Bounds view of this instance</returns>
		public virtual Bounds ToBounds()
		{
			Bounds bounds = new Bounds();
			if (UpperLeftOrCenterPosition != null) { bounds.UpperLeftOrCenterPosition = UpperLeftOrCenterPosition.ToPosition(); }
			if (LowerRightPosition != null) { bounds.LowerRightPosition = LowerRightPosition.ToPosition(); }
			bounds.IsRealGPS = IsRealGPS;
			return bounds;
		}
	}
}
