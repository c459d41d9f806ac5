/*
 * Holds the name, device type, address, DVR port, password and guid of one camera as plain fields
 * with no behaviour.
 */
using System;

namespace VideoOS.Central.Server.Config
{
	/// <summary>
	/// Represents generic information about a camera.
	/// </summary>
	internal class ConfigCameraDetail
	{
		/// <summary>
		/// Name identifying camera
		/// </summary>
		internal string name;
		/// <summary>
		/// Device type
		/// </summary>
		internal string devType;
		/// <summary>
		/// Device address
		/// </summary>
		internal string address;
        /// <summary>
        /// Device remote DVR Port
        /// </summary>
        internal string DVRport;
        /// <summary>
        /// Device remote device password
        /// </summary>
        internal string password;
		/// <summary>
		/// Device guid
		/// </summary>
		internal Guid guid;

		/// <summary>
		/// Stores each argument unchanged with no validation; the port stays a string, and null
		/// values are kept as given.
		/// </summary>
		internal ConfigCameraDetail(Guid guid, string name, string devType, string address, string DVRport, string password)
		{
			this.guid = guid;
			this.name = name;
			this.devType = devType;
			this.address = address;
			this.DVRport = DVRport;
			this.password = password;
		}
	}
}
