/// <summary>
/// One entry found by a volume scan, taken from a pool and given back with Release once applied.
/// References hold the record number in the low 48 bits and the sequence in the high 16; times
/// are FILETIMEs.
/// </summary>
public sealed class FoundFile
{
    private readonly ObjectPool<FoundFile> pool;

    public FileNode Node;
    public long FileReference;
    public long ParentReference;
    public long CreationTime;
    public long LastWriteTime;
    public long LastAccessTime;

    public FoundFile(ObjectPool<FoundFile> pool)
    {
        this.pool = pool;
    }

    public void Release()
    {
        pool.Add(this);
    }
}
