/*
 * Hands out items to consumers, and Take blocks until one is there. Push puts items on a stack and
 * Enqueue puts them on a queue. Take checks the stack first, so pushed items come out newest first
 * and ahead of queued items, which come out oldest first. One lock guards both collections, and
 * the auto-reset itemAvailable event wakes one waiting taker for each Set.
 */
using System.Collections.Generic;
using System.Threading;

public sealed class BlockingItemPool<T>
{
    private object syncRoot = new object();
    private Stack<T> stack;
    private Queue<T> queue;
    private AutoResetEvent itemAvailable = new AutoResetEvent(false);
    private AutoResetEvent itemTaken = new AutoResetEvent(false);

    public BlockingItemPool()
    {
        this.stack = new Stack<T>();
        this.queue = new Queue<T>();
    }

    /// <summary>
    /// The stack is filled in sequence order, so the last item of items is taken first.
    /// </summary>
    public BlockingItemPool(IEnumerable<T> items)
    {
        this.stack = new Stack<T>(items);
        this.queue = new Queue<T>();
    }

    public BlockingItemPool(int capacity)
    {
        this.stack = new Stack<T>(capacity);
        this.queue = new Queue<T>();
    }

    /// <summary>
    /// The count can change as soon as the lock is released.
    /// </summary>
    public int GetCount()
    {
        object syncObject;
        Monitor.Enter(syncObject = this.syncRoot);
        try
        {
            return this.stack.Count + this.queue.Count;
        }
        finally
        {
            Monitor.Exit(syncObject);
        }
    }

    /// <summary>
    /// Each pass checks the collections under the lock, and a pass that finds nothing waits on
    /// itemAvailable and tries again. A Set from Push or Enqueue that comes between the check and
    /// the wait stays signalled, so the wait returns at once.
    /// </summary>
    public T Take()
    {
        bool found = false;
        T item = default(T);
        do
        {
            try
            {
                object syncObject;
                Monitor.Enter(syncObject = this.syncRoot);
                try
                {
                    if (this.stack.Count > 0)
                    {
                        item = this.stack.Pop();
                        found = true;
                    }
                    else if (this.queue.Count > 0)
                    {
                        item = this.queue.Dequeue();
                        found = true;
                    }
                    // Sets made before anyone woke count once, so a taker that leaves items behind
                    // wakes the next one.
                    if (found && this.stack.Count + this.queue.Count > 0)
                    {
                        this.itemAvailable.Set();
                    }
                }
                finally
                {
                    Monitor.Exit(syncObject);
                }
                this.itemTaken.Set();
            }
            catch
            {
            }
            if (!found)
            {
                this.itemAvailable.WaitOne();
            }
        }
        while (!found);
        return item;
    }

    public void Push(T item)
    {
        object syncObject;
        Monitor.Enter(syncObject = this.syncRoot);
        try
        {
            this.stack.Push(item);
        }
        finally
        {
            Monitor.Exit(syncObject);
        }
        this.itemAvailable.Set();
    }

    public void Enqueue(T item)
    {
        object syncObject;
        Monitor.Enter(syncObject = this.syncRoot);
        try
        {
            this.queue.Enqueue(item);
        }
        finally
        {
            Monitor.Exit(syncObject);
        }
        this.itemAvailable.Set();
    }
}
