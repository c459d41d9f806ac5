using VideoOS.Central.ServerAPI;
using System.Xml;

namespace VideoOS.Central.Server
{
	public interface IBoundsStorage
	{
		IPositionStorage UpperLeftOrCenterPosition {get;set;}

		IPositionStorage LowerRightPosition {get;set;}

		bool IsRealGPS {get;set;}
		/// <summary>
		/// Loads this instance from a XML representation the instance.
		/// </summary>
		/// <param name="node">A XML representation of a instance created with the GetXML method</param>
		void LoadXML(XmlElement node);
		/// <summary>
		/// Gets the XML representation of this instance
		/// </summary>
		/// <param name="rootName">The name of the root element</param>
		/// <returns>A string containing the XML representation of this instance</returns>
		string GetXML(string rootName);

		/// <summary>
		/// Gets a Bounds view of this instance
		/// </summary>
		/// <returns>A Bounds view of this instance</returns>
		Bounds ToBounds();
	}
}
