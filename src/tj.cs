/// <summary>
/// Tests the node's size.
/// </summary>
public sealed class tj<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<long> matcher;

    public tj(Matcher<long> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.Size);
    }
}
