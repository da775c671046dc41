/*
 * Splits a sequence lazily into consecutive lists of size items, the last possibly shorter; as an
 * iterator, it checks its arguments only once enumeration begins.
 */
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<List<T>> Batch<T>(this IEnumerable<T> source, int size)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            List<T> batch = new List<T>(size);
            foreach (T item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    // Allocate a new list because the caller keeps the yielded one; for example, 5
                    // items with size 2 yield 2, 2, then 1.
                    batch = new List<T>(size);
                }
            }

            if (batch.Count > 0)
            {
                yield return batch;
            }
        }
    }
}
