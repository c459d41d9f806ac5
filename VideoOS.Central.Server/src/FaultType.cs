using VideoOS.Central.ServerAPI;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace VideoOS.Central.Server
{
	/// <summary>
	/// The type of faults returned in exceptions.
	/// </summary>
	[DataContract]
	public enum FaultType
	{
		/// <summary>
		/// Not known.
		/// </summary>
        [EnumMember] Unknown = 0,
		/// <summary>
		/// Invalid token.
		/// </summary>
        [EnumMember] InvalidToken = 1,
		/// <summary>
		/// Already exists.
		/// </summary>
        [EnumMember] ReferenceExists = 2,
		/// <summary>
		/// Timestamp mismatch.
		/// </summary>
        [EnumMember] Timestamp = 3,
		/// <summary>
		/// Invalid identifier.
		/// </summary>
        [EnumMember] InvalidID = 4,
		/// <summary>
		/// Invalid bounding rectangle.
		/// </summary>
        [EnumMember] InvalidBounds = 5
	}
}
