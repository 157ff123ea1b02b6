/// <summary>
/// What <see cref="NtfsVolumeReader.ScanRecords"/> has gathered so far about one file from its records.
/// Reset returns it to its initial values.
/// </summary>
internal sealed class ParseState
{
    public long fileReference;
    public long size = -1L;
    public bool isDirectory;
    public bool hasBaseRecord;
    public bool hasStandardInformation;
    public bool hasSize;
    public ushort linkCount;
    public int nameCount;
    public ItemBuffer<CachedItem> heldNames;
    public MediumRecord standardInformation;

    internal void Reset()
    {
        this.fileReference = 0L;
        this.size = -1L;
        this.isDirectory = false;
        this.hasBaseRecord = false;
        this.hasStandardInformation = false;
        this.hasSize = false;
        this.linkCount = 0;
        this.nameCount = 0;
        // The list of held names is optional. When present it is cleared and kept for reuse.
        if (this.heldNames != null)
        {
            this.heldNames.Clear();
        }
    }
}
