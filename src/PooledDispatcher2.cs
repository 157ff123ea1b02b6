using System;

/// <summary>
/// Recycles three-argument work items per closed generic type: a pooled item is reused when
/// available, otherwise a new one is created with the release callback attached once.
/// </summary>
public static class PooledDispatcher2<T0, T1, T2>
{
    private static IdPool<ThreeArgWorkItem<T0, T1, T2>> pool;
    private static Action<WorkItem> releaseItem;

    public static void Enqueue(ArgumentAction<T0, T1, T2> callback, T0 first, T1 second, T2 third)
    {
        ThreeArgWorkItem<T0, T1, T2> item;
        // A zero timeout makes the pool take non-blocking, falling back to allocation when empty.
        if (!PooledDispatcher2<T0, T1, T2>.pool.eoc(out item, 0))
        {
            item = new ThreeArgWorkItem<T0, T1, T2>();
            item.SetCompletion(PooledDispatcher2<T0, T1, T2>.releaseItem);
        }
        item.SetCallback(callback);
        item.SetFirstArg(first);
        item.SetSecondArg(second);
        item.SetThirdArg(third);
        WorkerPool.Enqueue(item);
    }

    /// <summary>
    /// Arguments and callback are cleared before pooling so a recycled item holds no references to
    /// earlier callers' objects.
    /// </summary>
    private static void Release(WorkItem workItem)
    {
        ThreeArgWorkItem<T0, T1, T2> item = (ThreeArgWorkItem<T0, T1, T2>)workItem;
        item.SetCallback(null);
        item.SetFirstArg(default(T0));
        item.SetSecondArg(default(T1));
        item.SetThirdArg(default(T2));
        PooledDispatcher2<T0, T1, T2>.pool.eob(item);
    }

    static PooledDispatcher2()
    {
        PooledDispatcher2<T0, T1, T2>.pool = new IdPool<ThreeArgWorkItem<T0, T1, T2>>();
        PooledDispatcher2<T0, T1, T2>.releaseItem = new Action<WorkItem>(PooledDispatcher2<T0, T1, T2>.Release);
    }
}
