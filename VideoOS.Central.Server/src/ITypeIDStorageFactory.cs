namespace VideoOS.Central.Server
{
    /// <summary>
    /// ITypeIDStorageFactory makes it possible to create classes derived from ITypeIDStorage, and then work with the storage classes as a combination of both
    /// </summary>
    public interface ITypeIDStorageFactory
    {
        /// <summary>
        /// Instantiate a new object of the type decided by a derived class
        /// </summary>
        /// <returns>New object</returns>
        ITypeIDStorage newObject();

        /// <summary>
        /// Copy constructor to instantiate an object from a given object of a possibly derived type - to capture any extra attributes related to the derived type
        /// </summary>
        /// <param name="typeID">TypeID to copy from</param>
        /// <returns>New object</returns>
        ITypeIDStorage copyObject(TypeID typeID);
    }
}
