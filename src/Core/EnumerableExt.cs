/*
 * Appends a single item to the end of a sequence, lazily, using LINQ's Concat with a one-element
 * array.
 */
using System.Collections.Generic;
using System.Linq;

namespace MovieMvc.Core
{
    public static class EnumerableExt
    {
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> sequence, T item)
        {
            return Enumerable.Concat(sequence, new T[] { item });
        }
    }
}
