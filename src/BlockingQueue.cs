/*
 * Hands items from producer threads to a consumer under one lock on the internal queue. Monitor
 * signalling lets a timed dequeue sleep until an item arrives or the queue is closed. Closing
 * stops new items from being added, but items already queued can still be drained.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityAC
{
    /// <summary>
    /// A tiny thread-safe queue.
    /// </summary>
    internal sealed class BlockingQueue<T>
    {
        private readonly Queue<T> items = new Queue<T>();
        private bool closed;

        public bool IsClosed
        {
            get { lock (items) return closed; }
        }

        public void Enqueue(T item)
        {
            lock (items)
            {
                // After Close, an enqueued item is dropped silently instead of being queued.
                if (closed) return;
                items.Enqueue(item);
                Monitor.Pulse(items);
            }
        }

        public bool TryDequeue(out T item)
        {
            lock (items)
            {
                if (items.Count > 0)
                {
                    item = items.Dequeue();
                    return true;
                }
            }
            item = default(T);
            return false;
        }

        public bool TryDequeue(out T item, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (items)
            {
                // The item count is checked before the closed flag, so anything queued before
                // Close is still returned.
                while (items.Count == 0)
                {
                    if (closed)
                    {
                        item = default(T);
                        return false;
                    }
                    // The wait is recomputed from a fixed deadline, so a wakeup that finds no item
                    // does not extend the total timeout.
                    int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0 || !Monitor.Wait(items, remaining))
                    {
                        item = default(T);
                        return false;
                    }
                }
                item = items.Dequeue();
                return true;
            }
        }

        public void Close()
        {
            lock (items)
            {
                closed = true;
                Monitor.PulseAll(items);
            }
        }
    }
}
