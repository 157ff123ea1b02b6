using System.Threading;

/// <summary>
/// One search over a file system: its request, its state and the matches it found.
/// </summary>
public sealed class ProcessorRun : RunHandle
{
    private readonly FileSystem fileSystem;
    private readonly ArchiveRequest request;
    private readonly bool flag;
    private readonly ObjectPool<FileNode> matches = new ObjectPool<FileNode>();
    private volatile ObjectPool<FileNode> liveQueue;
    private int state = (int)RunState.Idle;

    public ProcessorRun(FileSystem fileSystem, ArchiveRequest request, bool flag)
    {
        this.fileSystem = fileSystem;
        this.request = request;
        this.flag = flag;
    }

    /// <summary>
    /// Sets the state to <paramref name="to"/> only while it is <paramref name="from"/>.
    /// </summary>
    public bool ChangeState(RunState to, RunState from)
    {
        return Interlocked.CompareExchange(ref state, (int)to, (int)from) == (int)from;
    }

    public bool IsRunning()
    {
        return Thread.VolatileRead(ref state) == (int)RunState.Running;
    }

    public ArchiveRequest Request()
    {
        return request;
    }

    /// <summary>
    /// Keeps the queue of entries that arrive while loading, so that stopping completes it.
    /// </summary>
    public void AttachQueue(ObjectPool<FileNode> queue)
    {
        liveQueue = queue;
    }

    public void ReportMatch(FileNode node)
    {
        matches.Add(node);
    }

    /// <summary>
    /// Back to idle, the run is over: no more matches come.
    /// </summary>
    public void SetState(RunState value)
    {
        Interlocked.Exchange(ref state, (int)value);
        if (value == RunState.Idle)
        {
            matches.Complete(true);
        }
    }

    public void Start()
    {
        WorkerPool2.QueueBack(() => fileSystem.ExecuteRun(this));
    }

    public void Stop()
    {
        Interlocked.Exchange(ref state, (int)RunState.Idle);
        ObjectPool<FileNode> queue = liveQueue;
        if (queue != null)
        {
            queue.Complete(true);
        }
    }

    public bool TryTakeMatch(out FileNode node, int timeout)
    {
        return matches.TryTake(out node, timeout);
    }
}
