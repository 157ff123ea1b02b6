/// <summary>
/// Pooled scratch record. After Release the instance may be handed out again, so callers must stop
/// using it.
/// </summary>
public sealed class RecordData
{
    private ObjectPool<RecordData> pool;
    public FileNode info;
    public uint firstValue;
    public uint secondValue;
    public uint thirdValue;
    public byte firstByte;
    public byte secondByte;
    public sbyte firstSignedByte;
    public sbyte secondSignedByte;
    public sbyte thirdSignedByte;

    public RecordData(ObjectPool<RecordData> pool)
    {
        this.pool = pool;
    }

    public void Release()
    {
        pool.Add(this);
    }
}
