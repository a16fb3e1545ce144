using CyvaNex.Serialization;
using System.Collections.Generic;
using CyvaNex;
using System.IO.Compression;

namespace CyvaNex
{
    public static class ListExtension
    {
        /// <summary>
        /// Fisher–Yates in place. Next(n + 1) lets position n keep its own value. A null random
        /// uses DXRandom.Global.
        /// </summary>
        public static void Disorder<T>(this IList<T> list, DXRandom random = null)
        {
            if (random == null)
            {
                random = DXRandom.Global;
            }

            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = random.Next(n + 1);
                T value = list[k];

                //Put at k a valule taken from n
                list[k] = list[n];

                //Put the extructed value in n
                list[n] = value;
            }
        }
    }
}
