/// <summary>
/// Pooled holder for a FileNode with its timestamps, hundredths and UTC offsets; Release returns it
/// to its pool without clearing any field.
/// </summary>
public sealed class RecordData
{
    private ObjectPool<RecordData> pool;
    public FileNode node;
    public uint createdTimestamp;
    public uint modifiedTimestamp;
    public uint accessedTimestamp;
    public byte createdHundredths;
    public byte modifiedHundredths;
    public sbyte createdUtcOffset;
    public sbyte modifiedUtcOffset;
    public sbyte accessedUtcOffset;

    public RecordData(ObjectPool<RecordData> pool)
    {
        this.pool = pool;
    }

    public void Release()
    {
        pool.Add(this);
    }
}
