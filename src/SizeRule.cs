/// <summary>
/// Tests the node's size.
/// </summary>
public sealed class SizeRule<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<long> matcher;

    public SizeRule(Matcher<long> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.Size);
    }
}
