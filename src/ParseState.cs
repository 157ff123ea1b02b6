/// <summary>
/// Per-parse cursor state. Reset returns it to its initial values.
/// </summary>
internal sealed class ParseState
{
    public long lastOffset;
    public long nextOffset = -1L;
    public bool isComplete;
    public bool isDirty;
    public bool hasError;
    public bool isLocked;
    public ushort flags;
    public int count;
    public ItemBuffer<CachedItem> buffer;
    public MediumRecord context;

    internal void Reset()
    {
        this.lastOffset = 0L;
        this.nextOffset = -1L;
        this.isComplete = false;
        this.isDirty = false;
        this.hasError = false;
        this.isLocked = false;
        this.flags = 0;
        this.count = 0;
        // The buffer is optional. When present it is cleared and kept for reuse.
        if (this.buffer != null)
        {
            this.buffer.Clear();
        }
    }
}
