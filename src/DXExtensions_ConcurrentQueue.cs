using System.Collections.Concurrent;

namespace CyvaNex
{
    public static class DXExtensions_ConcurrentQueue
    {
        /// <summary>
        /// Empties the queue (.NET Framework's ConcurrentQueue has no Clear).
        /// </summary>
        public static void Clear<T>(this ConcurrentQueue<T> This)
        {
            T item;
            while (This.TryDequeue(out item)) ;
        }
    }
}
