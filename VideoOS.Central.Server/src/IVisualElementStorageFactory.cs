namespace VideoOS.Central.Server
{
    /// <summary>
    /// IViualElementStorageFactory makes it possible to create classes derived from IVisualElementStorage, and then work with the storage classes as a combination of both
    /// </summary>
    public interface IVisualElementStorageFactory
    {
        /// <summary>
        /// Instantiate a new, non persistent, object of the type decided by a derived class
        /// </summary>
        /// <returns>New non persistent object</returns>
        IVisualElementStorage newObject();
    
        /// <summary>
        /// Instantiate a new, persistent, object of the type decided by a derived class 
        /// </summary>
        /// <param name="rootPath">Path to root directory containing display XMLs and VisualElement storages</param>
        /// <returns>New persistent object</returns>
        IVisualElementStorage newObject(string rootPath);
    
        /// <summary>
        /// Instantiate a new, persistent object of the type decided by a derived class
        /// </summary>
        /// <param name="rootPath">Path to root directory containing display XMLs and VisualElement storages</param>
        /// <param name="visualElement">Initial version with information for this object</param>
        /// <returns>New persistent object</returns>
        IVisualElementStorage copyObject(string rootPath, VisualElement visualElement);
    }

}
