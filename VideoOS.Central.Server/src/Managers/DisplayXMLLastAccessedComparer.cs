/*
 * Sorts visual element storages by their DisplayXMLLastAccess values, in ascending order, using
 * that value's own CompareTo.
 */
using System;
using System.Collections.Generic;

namespace VideoOS.Central.Server.Managers
{
    public class DisplayXMLLastAccessedComparer : IComparer<IVisualElementStorage>
    {
        public int Compare(IVisualElementStorage x, IVisualElementStorage y)
        {
            return x.DisplayXMLLastAccess.CompareTo(y.DisplayXMLLastAccess);
        }
    }
}
