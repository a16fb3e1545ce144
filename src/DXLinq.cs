/*
 * LINQ-style extension helpers: set building, min or max by key, random picks and shuffling,
 * loop-based sums, list removal helpers, string joining and distinct-by-key filtering. The random
 * helpers fall back to DXScene.GlobalRandom when no generator is given. Shuffle is built on
 * RandomElement, and DistinctBy splits argument checks from a lazy iterator.
 */
using CyvaNex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyvaNex
{
    public static class DXLinq{

        /// <summary>
        /// Duplicates collapse under the default equality comparer, so [1, 1, 2] yields {1, 2}.
        /// </summary>
        public static HashSet<TSource> ToHashSet<TSource>(this IEnumerable<TSource> source)
        {
            HashSet<TSource> set = new HashSet<TSource>();

            foreach (TSource element in source)
            {
                set.Add(element);
            }

            return set;
        }

        /// <summary>
        /// Uses the key type's default ordering; see the comparer overload for tie and empty rules.
        /// </summary>
        public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            return MinBy(source, selector, Comparer<TKey>.Default);
        }

        /// <summary>
        /// Lazy: items are read by index during enumeration, not when the method is called. For a
        /// variable typed as List&lt;T&gt;, C# picks the in-place List&lt;T&gt;.Reverse instance
        /// method instead of this one.
        /// </summary>
        public static IEnumerable<T> Reverse<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                yield return list[i];
            }
        }

        /// <summary>
        /// One pass with a strict less-than, so ties keep the earliest item: keys 3, 1, 1 return
        /// the first item with key 1. An empty source returns default, which cannot be told apart
        /// from a real default element.
        /// </summary>
        public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector, IComparer<TKey> comparer)
        {
            using (IEnumerator<TSource> sourceIterator = source.GetEnumerator())
            {
                if (sourceIterator.MoveNext() == false)
                {
                    return default(TSource);
                }
                TSource min = sourceIterator.Current;
                TKey minKey = selector(min);
                while (sourceIterator.MoveNext())
                {
                    TSource candidate = sourceIterator.Current;
                    TKey candidateProjected = selector(candidate);
                    if (comparer.Compare(candidateProjected, minKey) < 0)
                    {
                        min = candidate;
                        minKey = candidateProjected;
                    }
                }
                return min;
            }
        }

        /// <summary>
        /// Uses the key type's default ordering; see the comparer overload for tie and empty rules.
        /// </summary>
        public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
        {
            return MaxBy(source, selector, Comparer<TKey>.Default);
        }

        /// <summary>
        /// Strict greater-than keeps the first of equal maxima: keys 2, 5, 5 return the first item
        /// with key 5. An empty source returns default.
        /// </summary>
        public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector, IComparer<TKey> comparer)
        {
            using (IEnumerator<TSource> sourceIterator = source.GetEnumerator())
            {
                if (sourceIterator.MoveNext() == false)
                {
                    return default(TSource);
                }
                TSource max = sourceIterator.Current;
                TKey maxKey = selector(max);

                while (sourceIterator.MoveNext())
                {
                    TSource candidate = sourceIterator.Current;
                    TKey candidateProjected = selector(candidate);
                    if (comparer.Compare(candidateProjected, maxKey) > 0)
                    {
                        max = candidate;
                        maxKey = candidateProjected;
                    }
                }
                return max;
            }
        }

        /// <summary>
        /// An empty list gives RemoveAt(-1), which throws ArgumentOutOfRangeException.
        /// </summary>
        public static void RemoveLast<TSource>(this List<TSource> source)
        {
            source.RemoveAt(source.Count - 1);
        }

        public static void RemoveFirst<TSource>(this List<TSource> source)
        {
            // Shifts every remaining item down one place; an empty list throws.
            source.RemoveAt(0);
        }

        public static TSource RandomElement<TSource>(this IEnumerable<TSource> source)
        {
            return source.RandomElement(DXScene.GlobalRandom);
        }

        /// <summary>
        /// The same seed over the same sequence always picks the same position.
        /// </summary>
        public static TSource RandomElement<TSource>(this IEnumerable<TSource> source, int seed)
        {
            return source.RandomElement(new Random(seed));
        }

        public static TSource RandomElement<TSource>(this IEnumerable<TSource> source, System.Random random)
        {
            // With zero or one item, returns that item or default without drawing a number, so the
            // generator state is not advanced.
            if (source.Count() < 2)
                return source.FirstOrDefault();

            if (random == null)
                random = DXScene.GlobalRandom;

            // For 5 items, Next(5) yields 0 to 4, and the loop walks to that position.
            int index = random.Next(source.Count());

            int i = 0;

            foreach (TSource item in source)
            {
                if (i == index)
                {
                    return item;
                }
                i++;
            }

            // Reached only if the sequence yields fewer items now than it did when counted.
            return source.FirstOrDefault();
        }

        /// <summary>
        /// No overflow check appears here; under the default unchecked context an int sum past
        /// int.MaxValue wraps to negative.
        /// </summary>
        public static int SumFast(this IEnumerable<int> source)
        {
            int sum = 0;

            foreach (int value in source)
            {
                sum += value;
            }

            return sum;
        }

        public static float SumFast(this IEnumerable<float> source)
        {
            float sum = 0;

            foreach (float value in source)
            {
                sum += value;
            }

            return sum;
        }

        public static ulong SumFast(this IEnumerable<ulong> source)
        {
            ulong sum = 0;

            foreach (ulong value in source)
            {
                sum += value;
            }

            return sum;
        }

        public static int SumFast<TSource>(this IEnumerable<TSource> source, Func<TSource, int> selector)
        {
            int sum = 0;

            foreach (TSource value in source)
            {
                sum += selector(value);
            }

            return sum;
        }

        public static uint SumFast<TSource>(this IEnumerable<TSource> source, Func<TSource, uint> selector)
        {
            uint sum = 0;

            foreach (TSource value in source)
            {
                sum += selector(value);
            }

            return sum;
        }

        public static float SumFast<TSource>(this IEnumerable<TSource> source, Func<TSource, float> selector)
        {
            float sum = 0;

            foreach (TSource value in source)
            {
                sum += selector(value);
            }

            return sum;
        }

        public static double SumFast<TSource>(this IEnumerable<TSource> source, Func<TSource, double> selector)
        {
            double sum = 0;

            foreach (TSource value in source)
            {
                sum += selector(value);
            }

            return sum;
        }

        public static ulong SumFast<TSource>(this IEnumerable<TSource> source, Func<TSource, ulong> selector)
        {
            ulong sum = 0;

            foreach (TSource value in source)
            {
                sum += selector(value);
            }

            return sum;
        }

        /// <summary>
        /// With fewer than 2 items, the source itself is returned, not a copy. Otherwise the result
        /// is a new eager list.
        /// </summary>
        public static IEnumerable<TSource> Shuffle<TSource>(this IEnumerable<TSource> source,
                                             System.Random random = null)
        {
            if (source.Count() < 2)
                return source;

            List<TSource> outherList = source.ToList();

            List<TSource> result = new List<TSource>(outherList.Count);

            if (random == null)
                random = DXScene.GlobalRandom;

            int count = outherList.Count();

            for (int counter = 0; counter < count; counter++)
            {
                // Each step draws one random remaining item and moves it to the result: [a, b, c]
                // could give b, then c from [a, c], then a.
                TSource nextElement = outherList.RandomElement(random);

                // Remove deletes the first equal item, which is fine here because equal values are
                // interchangeable in the output.
                outherList.Remove(nextElement);

                result.Add(nextElement);
            }

            return result;
        }

        /// <summary>
        /// The check is a linear Contains using default equality.
        /// </summary>
        public static void AddIfNotPresent<TSource>(this List<TSource> source, TSource value)
        {
            if(source.Contains(value) == false)
            {
                source.Add(value);
            }
        }

        /// <summary>
        /// Items are joined by the separator, each wrapped in prefix and suffix: [1, 2] with prefix
        /// "&lt;" and suffix "&gt;" gives "&lt;1&gt;, &lt;2&gt;". Items must be non-null, since
        /// ToString is called on each. The capacity is a guess of 10 characters per item.
        /// </summary>
        public static string ToFullString<TSource>(this IEnumerable<TSource> source, string separator = ", ", string prefix = "", string sufix = "")
        {
            StringBuilder resultBuilder = new StringBuilder(source.Count() * 10);

            bool firstItem = true;

            foreach (var item in source)
            {
                if (firstItem == false)
                {
                    resultBuilder.Append(separator);
                }
                else
                    firstItem = false;


                resultBuilder.Append(prefix + item.ToString() + sufix);
            }

            return resultBuilder.ToString();
        }

        /// <summary>
        /// Prefix and suffix wrap only the key: {a: 1} with prefix "[" and suffix "]" gives "[a]:
        /// 1". The default separator starts each later pair on a new line indented by one space.
        /// </summary>
        public static string ToFullString<TKey, TValue>(this IDictionary<TKey, TValue> source, string equalSymbol = ": ", string separator = "\n ", string prefix = "", string sufix = "")
        {
            StringBuilder resultBuilder = new StringBuilder(source.Count() * 10);

            bool firstItem = true;

            foreach (var pair in source)
            {
                if (firstItem == false)
                {
                    resultBuilder.Append(separator);
                }
                else
                    firstItem = false;


                resultBuilder.Append(prefix + pair.Key.ToString() + sufix + equalSymbol + pair.Value.ToString());
            }

            return resultBuilder.ToString();
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            return DistinctBy(source, keySelector, null);
        }

        /// <summary>
        /// Arguments are checked here, outside the iterator, so a null argument throws at the call
        /// rather than at the first enumeration.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            return DistinctByImpl(source, keySelector, comparer);
        }

        /// <summary>
        /// Lazy, and keeps the first element for each key; HashSet.Add returns false for a key
        /// already seen. A null comparer means the default one.
        /// </summary>
        static IEnumerable<TSource> DistinctByImpl<TSource, TKey>(IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            HashSet<TKey> knownKeys = new HashSet<TKey>(comparer);
            foreach (TSource element in source)
            {
                if (knownKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
