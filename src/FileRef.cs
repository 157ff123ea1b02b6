/// <summary>
/// One name of a file: the folder it stands in and the name there.
/// </summary>
public struct FileRef
{
    public ulong ParentReference;
    public string Name;
}
