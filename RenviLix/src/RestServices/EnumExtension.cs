namespace RenviLix.RestServices
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Enum extensions.
    /// </summary>
    public static class EnumExtension
    {
        /// <summary>
        /// Traverse an IEnumerable and yield each item whose key has not been seen before, keeping the first occurrence of every key.
        /// </summary>
        /// <typeparam name="TSource">Type of source.</typeparam>
        /// <typeparam name="TKey">Type of key.</typeparam>
        /// <param name="source">Source of value.</param>
        /// <param name="keySelector">Selector of key.</param>
        /// <returns>Distinct values by key.</returns>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                // HashSet.Add returns false for a key it already holds, so only the first element
                // with each key is yielded. Results are produced lazily, and the seen keys are
                // kept in memory until enumeration ends.
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
