/*
 * Keeps items in insertion order in a list and finds or takes them by key, scanning from the front
 * so the earliest match wins. Adding an item to an empty list signals QueueNotEmpty, so a waiting
 * thread can wake when work arrives.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PyramidRenderer
{
    public class Queue<TKey, TItem> where TItem : Queue<TKey, TItem>.IQueueItem
    {
        /// <summary>
        /// Auto-reset: one Set releases a single waiting thread and the event then clears itself;
        /// only Add sets it.
        /// </summary>
        public AutoResetEvent QueueNotEmpty { get; } = new AutoResetEvent(false);

        private readonly List<TItem> queue = new List<TItem>();

        public interface IQueueItem
        {
            TKey Key { get; }
        }

        public void Add(TItem newItem)
        {
            queue.Add(newItem);
            // Signals only on the empty-to-one transition, so adding to a list that already holds
            // items raises no new signal.
            if (queue.Count == 1)
            {
                QueueNotEmpty.Set();
            }
        }
        /// <summary>
        /// Takes out the first item whose key equals key, or returns default when none matches; key
        /// must not be null, since Equals is called on it.
        /// </summary>
        public TItem Remove(TKey key)
        {
            for (int i = 0; i < queue.Count; i++)
            {
                TItem item = queue[i];
                if (key.Equals(item.Key))
                {
                    queue.RemoveAt(i);
                    return item;
                }
            }
            return default(TItem);
        }
        public void Remove(TItem item)
        {
            queue.Remove(item);
        }

        /// <summary>
        /// Returns default rather than throwing when empty, so callers must check the result.
        /// </summary>
        public TItem GetFirst()
        {
            if (queue.Count > 0)
            {
                return queue[0];
            }
            return default(TItem);
        }
        public TItem GetLast()
        {
            if (queue.Count > 0)
            {
                return queue[queue.Count - 1];
            }
            return default(TItem);
        }

        public TItem Get(TKey key)
        {
            for (int i = 0; i < queue.Count; i++)
            {
                TItem item = queue[i];
                if (key.Equals(item.Key))
                {
                    return item;
                }
            }
            return default(TItem);
        }

        public int Count { get { return queue.Count; } }
        public void RemoveAll(Predicate<TItem> match)
        {
            queue.RemoveAll(match);
        }
    }
}
