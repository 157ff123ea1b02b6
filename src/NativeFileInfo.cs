/// <summary>
/// A file's information, queried by its file reference.
/// </summary>
public static partial class NativeFileInfo
{
    /// <summary>
    /// A file's times, as FILETIMEs.
    /// </summary>
    public struct FILE_BASIC_INFORMATION
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
    }
}
