/*
 * Extension helpers that walk a sequence once with foreach to apply an action to each item, add
 * each item to a collection or remove each from it, plus a dictionary read that falls back to a
 * default.
 */
using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Extensions.Enumerable
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Remove(item);
            }
        }

        /// <summary>
        /// Makes one TryGetValue call; a missing key gives defaultValue, which is default(TValue)
        /// when the caller omits it.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
