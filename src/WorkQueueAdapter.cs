public sealed class WorkQueueAdapter : IWorkQueue
{
    private readonly BlockingItemPool<Record> pool;

    public WorkQueueAdapter(BlockingItemPool<Record> pool)
    {
        this.pool = pool;
    }

    public Record Take()
    {
        return pool.Take();
    }
}
