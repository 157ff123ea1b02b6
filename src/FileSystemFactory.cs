using System.Collections.Generic;

/// <summary>
/// Implements a searchable file system factory that exposes file systems backed by a change journal.
/// </summary>
public sealed class FileSystemFactory : ISearchableFileSystemFactory
{
    /// <summary>
    /// Gets the names of the file systems this factory can return.
    /// </summary>
    /// <value>The names of the file systems this factory can return.</value>
    public IEnumerable<string> FileSystems
    {
        get
        {
            // Only one file system name is ever yielded, so callers that enumerate this property
            // see exactly one entry; the name comes from the string table rather than a literal.
            yield return StringTable.Get(-302975801);
        }
    }

    /// <summary>
    /// Gets a file system object for the specified source.
    /// </summary>
    /// <param name="source">The source to which the returned file system object is connected.</param>
    /// <returns>A file system object that watches the specified source.</returns>
    public FileSystem GetFileSystem(ArchiveSource source)
    {
        // A new watcher is created on every call, so two calls for the same source give two
        // independent watchers that the caller owns.
        return new ChangeJournalWatcher(source);
    }
}
