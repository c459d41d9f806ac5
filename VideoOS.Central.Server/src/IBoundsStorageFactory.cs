namespace VideoOS.Central.Server
{
	public interface IBoundsStorageFactory
	{
		/// <summary>
		/// Creates a new instance of the IBoundsStorage class with no field values
		/// </summary>
		/// <returns>An instance of the BoundsStorage class</returns>
		IBoundsStorage newObject();

		/// <summary>
		/// Creates a new instance of the IBoundsStorage class with specified Bounds
		/// </summary>
		/// <param name="bounds">Specified Bounds</param>
		/// <returns>An instance of the BoundsStorage class</returns>
		IBoundsStorage copyObject(Bounds bounds);
	}
}
