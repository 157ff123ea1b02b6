/// <summary>
/// Matches files only.
/// </summary>
public sealed class FilesOnlyRule<T> : Matcher<T> where T : FileNode
{
    private static readonly FilesOnlyRule<T> instance = new FilesOnlyRule<T>();

    private FilesOnlyRule()
    {
    }

    public static FilesOnlyRule<T> GetInstance()
    {
        return instance;
    }

    public bool Matches(T node)
    {
        return !node.IsDirectory();
    }
}
