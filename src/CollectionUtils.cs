/*
 * Extensions for combining sequences: With appends a second sequence lazily and treats null as
 * nothing to append, while AddRange adds items one by one through ICollection.Add.
 */
using System.Collections.Generic;
using System.Linq;

namespace Telrovik.Utils
{
    public static class CollectionUtils
    {
        public static IEnumerable<T> With<T>(this IEnumerable<T> source, IEnumerable<T> second)
        {
            if (second == null)
                return source;
            return source.Concat(second);
        }

        public static void AddRange<T>(this ICollection<T> source, IEnumerable<T> range)
        {
            foreach (T item in range)
                source.Add(item);
        }
    }
}
