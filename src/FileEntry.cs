/// <summary>
/// One name of a file, as <see cref="NtfsVolumeReader.EnumerateFileEntries"/> returns it.
/// </summary>
public struct FileEntry
{
    /// <summary>
    /// The file reference of the file.
    /// </summary>
    public long awj;

    public string Name;

    /// <summary>
    /// The file reference of the folder the name is in.
    /// </summary>
    public long awk;

    /// <summary>
    /// The size of the file's unnamed data stream; zero for a folder.
    /// </summary>
    public long Id;
}
