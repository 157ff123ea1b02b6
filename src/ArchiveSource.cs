/// <summary>
/// Where a file system is read from.
/// </summary>
public interface ArchiveSource
{
    /// <summary>
    /// The volume name, used to open the volume and its journal.
    /// </summary>
    string GetName();

    /// <summary>
    /// The display name of the root node.
    /// </summary>
    string GetContextKey();
}
