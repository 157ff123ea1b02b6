/*
 * A fixed-capacity segment in a linked chain of segments that buffers items from adders to a
 * reader. TryAdd fills slots in order until the array is full, and Extend then links a new segment
 * of the same capacity. TryTake hands items out in order from readIndex and polls while the
 * segment is empty. Once every slot has been consumed it reports EndOfSegment, and the reader
 * calls WaitForNext to reach the following segment. Both waits sleep in 2 ms steps and give up
 * once the shared pool reports completion.
 */
using System.Diagnostics;
using System.Threading;

internal sealed class BufferSegment<T>
{
    /// <summary>
    /// Set to -1 while no item has been added; otherwise it holds the highest filled slot. Readers
    /// compare their index against it to decide whether the segment is empty.
    /// </summary>
    private volatile int lastIndex = -1;
    private volatile int readIndex = 0;
    private volatile T[] items;
    private volatile BufferSegment<T> next = null;

    private volatile ObjectPool<T> pool;

    public BufferSegment(int capacity, ObjectPool<T> pool)
    {
        items = new T[capacity];
        this.pool = pool;
    }

    public bool TryAdd(T item)
    {
        // The item is written into its slot before lastIndex advances, so a reader that sees the
        // new lastIndex also finds the item. Once all slots are used this returns false without
        // writing, and the caller has to Extend.
        var index = lastIndex + 1;
        var added = index < items.Length;

        if (added)
        {
            items[index] = item;
            ++lastIndex;
        }

        return added;
    }

    const int SleepMilliseconds = 2;

    /// <summary>
    /// Timeout 0 does not wait, -1 waits without limit, and any other value is milliseconds. An
    /// empty segment is polled every 2 ms, and waiting stops with NoItem once pool.IsCompleted() returns
    /// true.
    /// </summary>
    public ReadResult TryTake(out T item, int timeout)
    {
        // The index is read once. Each pass re-reads the volatile lastIndex against it, so an item
        // added while the reader sleeps is seen on the next pass.
        var index = readIndex;
        Stopwatch watch = null;
        for(;;)
        {
            // Every slot of this segment has been read, so the caller should move on through
            // WaitForNext.
            if (index >= items.Length)
            {
                item = default(T);
                return ReadResult.EndOfSegment;
            }

            // empty?
            if (index > lastIndex)
            {
                // Items already added are still handed out after completion, because the empty
                // test comes first. Only an empty segment stops when the pool completes.
                if (timeout == 0 || pool.IsCompleted())
                {
                    break;
                }

                // block
                if (timeout == -1)
                {
                    Thread.Sleep(SleepMilliseconds);
                }
                else
                {
                    // timeout
                    if (watch == null)
                        watch = Stopwatch.StartNew();

                    if (watch.ElapsedMilliseconds >= timeout)
                    {
                        item = default(T);
                        return ReadResult.NoItem;
                    }

                    Thread.Sleep(SleepMilliseconds);
                }
            }
            else
            {
                ++readIndex;
                item = items[index];
                // Clearing the slot drops the segment's reference to an item that has already been
                // handed out.
                items[index] = default(T);
                return ReadResult.Taken;
            }
        }

        item = default(T);
        return ReadResult.NoItem;
    }

    public BufferSegment<T> Extend()
    {
        // Any previous link is replaced. A reader polling in WaitForNext picks up the new link on
        // its next pass.
        next = new BufferSegment<T>(items.Length, pool);
        return next;
    }

    /// <summary>
    /// Returns the next segment, or null when the timeout passes or pool.IsCompleted() returns true first.
    /// </summary>
    public BufferSegment<T> WaitForNext(int timeout)
    {
        // A zero timeout, an existing link or a completed pool skips waiting, and next is returned
        // as it stands, which may be null.
        if (timeout != 0 && next == null && !pool.IsCompleted())
        {
            if (timeout == -1)
            {
                do
                {
                    Thread.Sleep(SleepMilliseconds);
                    if (next != null)
                        break;
                } while (!pool.IsCompleted());
            }
            else
            {
                var watch = Stopwatch.StartNew();
                do
                {
                    Thread.Sleep(SleepMilliseconds);
                } while (next == null && watch.ElapsedMilliseconds < timeout && !pool.IsCompleted());
            }
        }

        return next;
    }
}
