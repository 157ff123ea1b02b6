using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// One fixed-size segment of a queue's chain, like BufferSegment but ended by its own freeze
/// instead of a pool. Only one thread may add to a segment at a time.
/// </summary>
public sealed class QueueSegment<T>
{
    private const int SleepMilliseconds = 2;

    private volatile int lastIndex = -1;
    private volatile int readIndex = 0;
    private readonly T[] items;
    private volatile QueueSegment<T> next;
    private volatile bool frozen;

    public QueueSegment(int capacity)
    {
        items = new T[capacity];
    }

    public bool TryAdd(T item)
    {
        int index = lastIndex + 1;
        if (index >= items.Length)
        {
            return false;
        }
        items[index] = item;
        ++lastIndex;
        return true;
    }

    public QueueSegment<T> Extend()
    {
        next = new QueueSegment<T>(items.Length);
        return next;
    }

    /// <summary>
    /// Timeout 0 does not wait, -1 waits until an item arrives or the segment is frozen.
    /// </summary>
    public ReadResult TryTake(out T item, int timeout)
    {
        Stopwatch watch = null;
        for (;;)
        {
            int index = readIndex;
            if (index >= items.Length)
            {
                item = default(T);
                return ReadResult.EndOfSegment;
            }
            if (index <= lastIndex)
            {
                ++readIndex;
                item = items[index];
                items[index] = default(T);
                return ReadResult.Taken;
            }
            if (timeout == 0 || frozen)
            {
                break;
            }
            if (timeout != -1)
            {
                if (watch == null)
                {
                    watch = Stopwatch.StartNew();
                }
                if (watch.ElapsedMilliseconds >= timeout)
                {
                    break;
                }
            }
            Thread.Sleep(SleepMilliseconds);
        }
        item = default(T);
        return ReadResult.NoItem;
    }

    /// <summary>
    /// Returns the next segment, or null when the timeout passes or the segment is frozen first.
    /// </summary>
    public QueueSegment<T> WaitForNext(int timeout)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (next == null && timeout != 0 && !frozen && (timeout == -1 || watch.ElapsedMilliseconds < timeout))
        {
            Thread.Sleep(SleepMilliseconds);
        }
        return next;
    }

    public void Freeze()
    {
        frozen = true;
    }

    public IEnumerable<T> GetRemainingItems()
    {
        List<T> left = new List<T>();
        for (int i = readIndex; i <= lastIndex; i++)
        {
            left.Add(items[i]);
        }
        return left;
    }
}
