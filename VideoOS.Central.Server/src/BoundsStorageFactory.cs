namespace VideoOS.Central.Server
{
	/// <summary>
	/// A IFactory implementation for the IBoundsStorage interface.
	/// </summary>
	public class BoundsStorageFactory : IBoundsStorageFactory
	{
		/// <summary>
		/// Creates a new instance of the BoundsStorage class with no field values
		/// </summary>
		/// <returns>A instance of the BoundsStorage class</returns>
		public IBoundsStorage newObject()
		{
			return new BoundsStorage();
		}

		/// <summary>
		/// Creates a new instance of the IBoundsStorage class with specified Bounds
		/// </summary>
		/// <param name="bounds">Specified Bounds</param>
		/// <returns>An instance of the IBoundsStorage class</returns>
		public IBoundsStorage copyObject(Bounds bounds)
		{
			return new BoundsStorage(bounds);
		}
	}
}
