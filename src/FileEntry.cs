/// <summary>
/// One name of a file, as <see cref="NtfsVolumeReader.EnumerateFileEntries"/> returns it.
/// </summary>
public struct FileEntry
{
    /// <summary>
    /// The file reference of the file.
    /// </summary>
    public long FileReference;

    public string Name;

    /// <summary>
    /// The file reference of the folder the name is in.
    /// </summary>
    public long ParentReference;

    /// <summary>
    /// The size of the file's unnamed data stream; zero for a folder.
    /// </summary>
    public long Id;
}
