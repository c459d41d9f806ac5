/*
 * Wraps a SecurityDataset together with a version that every instance sets to 1.0.0.0. Both are
 * read-only after construction.
 */
using System;
using System.Data;
using VideoOS.Shared.ActiveDirectory.DataSet;


namespace VideoOS.Central.Server
{
	internal class SecurityManagerDto
	{
	    private Version _version = null;

	    private SecurityDataset _ds;

	    internal SecurityManagerDto (SecurityDataset ds)
		{
			_version = new Version(1, 0, 0, 0);
            // The reference is kept, not copied, so later changes to the dataset show through.
            _ds = ds;
		}

        internal SecurityDataset DataSet
        {
            get { return _ds; }
        }

        internal Version Version
	    {
	        get {return _version;}
	    }

	}
}
