namespace VideoOS.Central.Server
{
	/// <summary>
	/// A IFactory implementation for the IVisualElementStorage interface.
	/// </summary>
	public class VisualElementStorageFactory : IVisualElementStorageFactory
	{
		/// <summary>
		/// Creates a new instance of the VisualElementStorage class with no field values
		/// </summary>
		/// <returns>A instance of the VisualElementStorage class</returns>
		public IVisualElementStorage newObject()
		{
			return new VisualElementStorage();
		}

        /// <summary>
        /// Creates a new instance of the VisualElementStorage class with the specified root path
        /// </summary>
        /// <returns>A instance of the VisualElementStorage class</returns>
        public IVisualElementStorage newObject(string rootPath)
        {
            return new VisualElementStorage(rootPath);
        }

		/// <summary>
		/// Creates a new instance of the VisualElementStorage class with specified VisualElement
		/// </summary>
		/// <param name="visualElement">Specified VisualElement</param>
		/// <returns>An instance of the IVisualElementStorage class</returns>
		public IVisualElementStorage copyObject(string rootPath, VisualElement visualElement)
		{
			return new VisualElementStorage(rootPath, visualElement);
		}
	}
}
