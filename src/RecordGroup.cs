using System.Collections.Generic;

/// <summary>
/// What <see cref="NtfsVolumeReader.EnumerateFileEntries"/> has gathered so far about one file from its records.
/// </summary>
internal sealed class RecordGroup
{
    /// <summary>
    /// The base record, once read.
    /// </summary>
    public MftRecord baseRecord;

    /// <summary>
    /// Names held back until the file's size is known.
    /// </summary>
    public List<FileNameAttribute> heldNames = new List<FileNameAttribute>();

    /// <summary>
    /// Whether the size is known.
    /// </summary>
    public bool hasSize;

    /// <summary>
    /// The size of the unnamed data stream.
    /// </summary>
    public long size;

    /// <summary>
    /// The number of names seen.
    /// </summary>
    public int nameCount;
}
