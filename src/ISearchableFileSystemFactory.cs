using System.Collections.Generic;

public interface ISearchableFileSystemFactory
{
    IEnumerable<string> FileSystems { get; }

    FileSystem GetFileSystem(ArchiveSource source);
}
