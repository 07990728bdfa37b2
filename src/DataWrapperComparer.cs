/*
 * Compares wrappers by their rows: two wrappers are equal only when both hold data and the data
 * are equal, so loading placeholders never match, and a wrapper with no data hashes to 0.
 */
using System.Collections;
using System.Collections.Generic;

namespace DataVirtualization
{
    public class DataWrapperComparer<T> : IEqualityComparer<DataWrapper<T>> where T : class
    {
        public bool Equals(DataWrapper<T> x, DataWrapper<T> y)
        {
            if (x?.Data == null || y.Data == null)
                return false;
            return x.Data.Equals(y.Data);
        }

        public int GetHashCode(DataWrapper<T> obj)
        {
            return obj?.Data?.GetHashCode() ?? 0;
        }
    }
}
