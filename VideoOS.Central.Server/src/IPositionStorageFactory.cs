namespace VideoOS.Central.Server
{
    /// <summary>
    /// IPositionStorageFactory makes it possible to create classes derived from basic class, and then work with the storage classes as a combination of both
    /// </summary>
    public interface IPositionStorageFactory
    {
        /// <summary>
        /// Instantiate a new object of the type decided by a derived class
        /// </summary>
        /// <returns>New object</returns>
        IPositionStorage newObject();
    
        /// <summary>
        /// Copy constructor to instantiate an object from a given object of a possibly derived type - to capture any extra attributes related to the derived type
        /// </summary>
        /// <returns>New object</returns>
        IPositionStorage copyObject(Position position);
    }
}
