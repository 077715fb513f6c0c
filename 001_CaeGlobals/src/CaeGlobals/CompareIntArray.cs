/*
 * Compares int arrays element by element, so they can act as set or dictionary keys, and hashes
 * them from the same elements so that equal arrays hash alike.
 */
using System;
using System.Collections.Generic;

namespace CaeGlobals
{
    /// <summary>
    /// Compares integer arrays by their values.
    /// </summary>
    [Serializable]
    public class CompareIntArray : IEqualityComparer<int[]>
    {
        // Methods                                                                                                                  
        public bool Equals(int[] x, int[] y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null || x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i]) return false;
            }
            return true;
        }
        public int GetHashCode(int[] array)
        {
            int hash = 17;
            // The hash depends on order: {1, 2} gives (17 * 31 + 1) * 31 + 2 = 16370, while {2, 1}
            // gives 16400.
            foreach (int value in array) hash = hash * 31 + value;
            return hash;
        }
    }
}
