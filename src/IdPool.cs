using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// A pool of free values that any thread may add to and take from; a take waits up to the given
/// milliseconds (0 does not wait, -1 waits without limit).
/// </summary>
public sealed class IdPool<T>
{
    private readonly Stack<T> items;

    public IdPool(int capacity)
    {
        items = new Stack<T>(capacity);
    }

    public bool TryTake(out T item, int timeout)
    {
        Stopwatch watch = Stopwatch.StartNew();
        lock (items)
        {
            while (items.Count == 0)
            {
                int left = timeout == -1 ? -1 : timeout - (int)watch.ElapsedMilliseconds;
                if (timeout != -1 && left <= 0 || !Monitor.Wait(items, left))
                {
                    item = default(T);
                    return false;
                }
            }
            item = items.Pop();
            return true;
        }
    }

    public void Add(T item)
    {
        lock (items)
        {
            items.Push(item);
            Monitor.Pulse(items);
        }
    }
}
