/// <summary>
/// Matches files only.
/// </summary>
public sealed class qx<T> : Matcher<T> where T : FileNode
{
    private static readonly qx<T> instance = new qx<T>();

    private qx()
    {
    }

    public static qx<T> enh()
    {
        return instance;
    }

    public bool Matches(T node)
    {
        return !node.IsDirectory();
    }
}
