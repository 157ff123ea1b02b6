/// <summary>
/// A blocking first-in first-out queue for one producer and one consumer, made of a chain of
/// buffer segments; also used as a free list of pooled objects.
/// </summary>
public sealed class ObjectPool<T>
{
    private const int SegmentCapacity = 1024;

    private volatile BufferSegment<T> writeSegment;
    private volatile BufferSegment<T> readSegment;
    private volatile bool completed;

    public ObjectPool()
    {
        writeSegment = new BufferSegment<T>(SegmentCapacity, this);
        readSegment = writeSegment;
    }

    public void Add(T item)
    {
        while (!writeSegment.TryAdd(item))
        {
            writeSegment = writeSegment.Extend();
        }
    }

    /// <summary>
    /// Timeout 0 does not wait and -1 waits until an item arrives or the pool is completed; false
    /// when no item came.
    /// </summary>
    public bool TryTake(out T item, int timeout)
    {
        // Items added before the pool was completed are seen once the completion is seen, so a
        // take that ends on the completion looks once more.
        bool wasCompleted = completed;
        if (Take(out item, timeout))
        {
            return true;
        }
        return !wasCompleted && completed && Take(out item, 0);
    }

    private bool Take(out T item, int timeout)
    {
        ReadResult result = readSegment.TryTake(out item, timeout);
        while (result == ReadResult.EndOfSegment)
        {
            BufferSegment<T> next = readSegment.WaitForNext(timeout);
            if (next == null)
            {
                return false;
            }
            readSegment = next;
            result = readSegment.TryTake(out item, timeout);
        }
        return result == ReadResult.Taken;
    }

    public void Complete(bool value)
    {
        completed = value;
    }

    public bool IsCompleted()
    {
        return completed;
    }
}
